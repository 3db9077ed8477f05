/*
 * Keeps mail account credentials as one JSON list in secure storage under a profile-scoped key,
 * and turns each stored entry into provider settings with the account email filled in. Every
 * public read or write takes a single shared semaphore and reads the list through ReadAsync, which
 * records whether the store could be read. If the list is missing under the "legacy" profile,
 * per-provider secure-storage entries are migrated into it once and written back. Saves and
 * removals also hold a cloud-data lease, taken before the semaphore. A separate catalog caches
 * folder names per account in profile storage with a timestamp for staleness.
 */
using System.Text.Json;
using System.Linq;
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

public sealed record MailProviderSettings(
    string Key,
    string DisplayName,
    string ProviderName,
    string ImapHost,
    int ImapPort,
    string SmtpHost,
    int SmtpPort,
    string ProviderColor,
    string AvatarColor,
    bool UseLocalPartForYandexDomain = false)
{
    public string AccountEmail { get; init; } = string.Empty;
    public string AccountId => Key + ":" + AccountEmail.Trim().ToLowerInvariant();
    public string Letter => Key switch { "yandex" => L.Get("S1695"), "google" => "G", "mail" => "M", _ => "✉" };
    public bool IsEnabled => ProfileStorage.Get("mail.account." + AccountId + ".visible", true);
    public bool RequiresReconnect => MailAccountHealth.NeedsLoginFor(AccountId);

    public string GetLogin(string email)
    {
        var value = email.Trim();
        var separator = value.IndexOf('@');
        return UseLocalPartForYandexDomain && separator > 0 &&
               value[(separator + 1)..].Equals("yandex.ru", StringComparison.OrdinalIgnoreCase)
            ? value[..separator]
            : value;
    }
}

public sealed record MailCredential(string Email, string Password);

internal static class MailFolderCatalog
{
    /// <summary>
    /// Lowercasing makes differently cased addresses share one snapshot.
    /// </summary>
    static string Key(string account) => "mail.move-folders.v1." + account.Trim().ToLowerInvariant();

    public static string[]? Read(string account, out bool stale)
    {
        // Stale stays true for a missing or corrupt snapshot so callers treat it as needing a
        // refresh.
        stale = true;
        try
        {
            // The "null" default deserialises to a null snapshot, so an absent entry returns null.
            var snapshot = JsonSerializer.Deserialize<Snapshot>(ProfileStorage.Get(Key(account), "null"));
            if (snapshot?.Names == null)
                return null;
            // A snapshot older than two minutes is still returned, only flagged stale.
            stale = DateTimeOffset.UtcNow - snapshot.UpdatedAt > TimeSpan.FromMinutes(2);
            return snapshot.Names;
        }
        catch (JsonException)
        {
            // A corrupt device-preference snapshot never blocks IMAP authority.
            return null;
        }
    }

    /// <summary>
    /// Drops blank names and removes duplicates ordinally, so case variants both survive, then
    /// sorts by current culture and stamps the current UTC time.
    /// </summary>
    public static void Save(string account, IEnumerable<string> names) =>
        ProfileStorage.Set(Key(account), JsonSerializer.Serialize(new Snapshot(names
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.CurrentCulture)
            .ToArray(), DateTimeOffset.UtcNow)));

    public static void Remove(string account) => ProfileStorage.Remove(Key(account));

    sealed record Snapshot(string[] Names, DateTimeOffset UpdatedAt);
}

public sealed class MailCredentialService
{
    public sealed record StoredAccount(string ProviderKey, string Email, string Password);

    static string RegistryKey => ProfileStorage.Key("mail.accounts.v2");

    /// <summary>True while the last read of the account store failed, so "no accounts" is not assumed.</summary>
    public bool HasUnreadableStores => _unreadable;

    /// <summary>
    /// Static and shared by all instances; volatile because ConnectedAccounts reads it from a
    /// thread-pool task.
    /// </summary>
    static volatile bool _unreadable;

    static async Task<List<StoredAccount>> ReadAsync()
    {
        try
        {
            var accounts = await ReadStoreAsync();
            _unreadable = false;
            return accounts;
        }
        catch
        {
            // The flag is set and the exception still propagates to the caller.
            _unreadable = true;
            throw;
        }
    }

    static async Task<List<StoredAccount>> ReadStoreAsync()
    {
        var stored = await SecureStorage.Default.GetAsync(RegistryKey);
        if (stored != null)
            return JsonSerializer.Deserialize<List<StoredAccount>>(stored) ?? throw new InvalidOperationException(L.Get("S0804"));
        var accounts = new List<StoredAccount>();
        // Other profiles without a registry start empty and nothing is written.
        if (ProfileStorage.Id != "legacy")
            return accounts;
        foreach (var provider in MailProviders.All)
        {
            var email = await SecureStorage.Default.GetAsync("mail." + provider.Key + ".email");
            var password = await SecureStorage.Default.GetAsync("mail." + provider.Key + ".app-password");
            // Providers with no saved email are skipped; a missing password becomes an empty
            // string.
            if (!string.IsNullOrWhiteSpace(email))
            {
                email = email.Trim().ToLowerInvariant();
                accounts.Add(new StoredAccount(provider.Key, email, password ?? ""));
                // Copies each provider-wide flag into an account-scoped key, defaulting to false.
                foreach (var flag in new[] { "download-all", "internal-date-v1" })
                    ProfileStorage.Set($"mail.{provider.Key}.{email}.{flag}", ProfileStorage.Get("mail." + provider.Key + "." + flag, false));
            }
        }
        // The list is written even when empty, so the migration runs only once.
        await SecureStorage.Default.SetAsync(RegistryKey, JsonSerializer.Serialize(accounts));
        return accounts;
    }

    public async Task<IReadOnlyList<MailProviderSettings>> GetAccountsAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var accounts = await ReadAsync();
            return accounts.Select(a => MailProviders.Get(a.ProviderKey) with { AccountEmail = a.Email }).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// The stored accounts with their passwords, read synchronously for the startup sync; an
    /// unreadable store gives none and is reported through HasUnreadableStores.
    /// </summary>
    public IReadOnlyList<(MailProviderSettings Provider, string Email, string Password)> ConnectedAccounts() =>
        Task.Run(async () =>
        {
            await Gate.WaitAsync();
            // Task.Run keeps these awaits off the caller's synchronisation context while the
            // caller blocks; the filter swallows only failures that marked the store unreadable.
            try { return (await ReadAsync()).Select(a => (MailProviders.Get(a.ProviderKey) with { AccountEmail = a.Email }, a.Email, a.Password)).ToList(); }
            catch (Exception) when (_unreadable) { return []; }
            finally { Gate.Release(); }
        }).GetAwaiter().GetResult();

    public async Task<MailCredential?> GetAsync(MailProviderSettings provider, string? email = null)
    {
        // An explicit email overrides the provider's account email; a blank address throws before
        // the gate is taken.
        var address = (email ?? provider.AccountEmail).Trim();
        if (address.Length == 0)
            throw new ArgumentException(L.Get("S0832"));
        await Gate.WaitAsync();
        try
        {
            var accounts = await ReadAsync();
            var account = accounts.FirstOrDefault(a => a.ProviderKey == provider.Key && a.Email.Equals(address, StringComparison.OrdinalIgnoreCase));
            if (account is null)
                return null;
            // Reports the credential to MailAccountHealth with false, where SaveAsync passes true.
            MailAccountHealth.Saved(provider, account.Email, account.Password, false);
            return new MailCredential(account.Email, account.Password);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Returns the provider's own email without touching storage.
    /// </summary>
    public Task<string?> GetEmailAsync(MailProviderSettings provider) =>
        Task.FromResult<string?>(provider.AccountEmail);

    public async Task<string?> GetPasswordAsync(MailProviderSettings provider, string? email = null) =>
        (await GetAsync(provider, email))?.Password;

    public async Task SaveAsync(MailProviderSettings provider, string email, string password)
    {
        // The cloud lease is always taken before Gate here and in RemoveAsync.
        using var cloudLease = await CloudDataGate.EnterAsync();
        email = email.Trim().ToLowerInvariant();
        await Gate.WaitAsync();
        try
        {
            var accounts = await ReadAsync();
            // Replacing any entry with the same provider and email keeps one entry per pair; the
            // new one goes to the end.
            accounts.RemoveAll(a => a.ProviderKey == provider.Key && a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            accounts.Add(new StoredAccount(provider.Key, email, password));
            await SecureStorage.Default.SetAsync(RegistryKey, JsonSerializer.Serialize(accounts));
            MailAccountHealth.Saved(provider, email, password, true);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task RemoveAsync(MailProviderSettings provider)
    {
        using var cloudLease = await CloudDataGate.EnterAsync();
        await Gate.WaitAsync();
        try
        {
            var accounts = await ReadAsync();
            // Matches on provider.AccountEmail, so a provider without an email removes nothing.
            accounts.RemoveAll(a => a.ProviderKey == provider.Key && a.Email.Equals(provider.AccountEmail, StringComparison.OrdinalIgnoreCase));
            await SecureStorage.Default.SetAsync(RegistryKey, JsonSerializer.Serialize(accounts));
            MailAccountHealth.Forget(provider.AccountId);
            // The profile-keyed single-account entries are cleared only when they hold this same
            // address.
            if (string.Equals(await SecureStorage.Default.GetAsync(ProfileStorage.Key("mail." + provider.Key + ".email")), provider.AccountEmail, StringComparison.OrdinalIgnoreCase))
            {
                SecureStorage.Default.Remove(ProfileStorage.Key("mail." + provider.Key + ".email"));
                SecureStorage.Default.Remove(ProfileStorage.Key("mail." + provider.Key + ".app-password"));
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    internal async Task<List<StoredAccount>> ExportCloudAsync()
    {
        await Gate.WaitAsync();
        // Returns the list exactly as read, passwords included.
        try { return await ReadAsync(); }
        finally { Gate.Release(); }
    }

    internal async Task ImportCloudAsync(List<StoredAccount> accounts)
    {
        await Gate.WaitAsync();
        try
        {
            var previous = await ReadAsync();
            await SecureStorage.Default.SetAsync(RegistryKey, JsonSerializer.Serialize(accounts));
            // Previous accounts missing from the import, compared by key and ordinal email, have
            // their health state forgotten.
            foreach (var removed in previous.Where(old => accounts.All(a => a.ProviderKey != old.ProviderKey || a.Email != old.Email)))
                MailAccountHealth.Forget(MailProviders.Get(removed.ProviderKey).Key + ":" + removed.Email);
            // Every imported account is registered with MailAccountHealth, passing false.
            foreach (var account in accounts)
                MailAccountHealth.Saved(MailProviders.Get(account.ProviderKey), account.Email, account.Password, false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// One permit shared across instances; it is not reentrant, so a method holding it must not
    /// call another public method here.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
}
