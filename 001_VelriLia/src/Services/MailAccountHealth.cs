/*
 * Keeps in-memory health for each mail account, keyed by provider and email. A credential is
 * stored only as a SHA-256 hex fingerprint and compared by equality. Saved registers it, Rejected
 * flags it for reauthorization, Check throws while that same credential is flagged, and Validated
 * clears the flag. NetworkFailed and NetworkSucceeded drive a retry backoff that CanProcess
 * enforces. All state is guarded by Gate, and Changed and Reset are raised outside the lock with
 * handler exceptions swallowed.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelriLia.Services;

internal static class MailAccountHealth
{
    private sealed class State { public bool Reauthorize; public int Failures; public DateTimeOffset RetryAt; public string Fingerprint = ""; }
    private static readonly object Gate = new();
    private static readonly Dictionary<string, State> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public static event Action? Changed;
    public static event Action<string>? Reset;
    private static string Fingerprint(string credential) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential)));
    private static string Id(MailProviderSettings provider, string email) => provider.Key + ":" + email.Trim().ToLowerInvariant();
    private static void Notify() { try { Changed?.Invoke(); } catch { } }
    /// <summary>
    /// True while any tracked account is flagged.
    /// </summary>
    public static bool NeedsLogin { get { lock (Gate) return Accounts.Values.Any(s => s.Reauthorize); } }
    public static bool NeedsLoginFor(string accountId) { lock (Gate) return Accounts.TryGetValue(accountId, out var s) && s.Reauthorize; }
    public static void Saved(MailProviderSettings provider, string email, string credential, bool validated = false)
    {
        bool notify = false, reset = false;
        string id = Id(provider, email), fingerprint = Fingerprint(credential);
        lock (Gate)
            if ((!Accounts.TryGetValue(id, out var s) || s.Fingerprint != fingerprint) | validated)
            {
                // Listeners are told only when a flagged entry is being cleared.
                notify = s?.Reauthorize == true;
                Accounts[id] = new State { Fingerprint = fingerprint };
                reset = true;
            }
        if (notify) Notify();
        if (reset) try { Reset?.Invoke(id); } catch { }
    }
    public static bool Validated(MailProviderSettings provider, string email, string credential)
    {
        lock (Gate)
        {
            // Unknown accounts or a different credential return false and raise no events.
            if (!Accounts.TryGetValue(Id(provider, email), out var s) || s.Fingerprint != Fingerprint(credential)) return false;
            s.Reauthorize = false; s.Failures = 0; s.RetryAt = default;
        }
        Notify();
        try { Reset?.Invoke(Id(provider, email)); } catch { }
        return true;
    }
    public static void Forget(string accountId)
    {
        lock (Gate) Accounts.Remove(accountId);
        // Reset is raised even if the id was not tracked.
        try { Reset?.Invoke(accountId); } catch { }
        Notify();
    }
    public static void Check(MailProviderSettings provider, string email, string credential)
    { lock (Gate) if (Accounts.TryGetValue(Id(provider, email), out var s) && s.Reauthorize && s.Fingerprint == Fingerprint(credential)) throw new MailReauthorizationRequiredException(); }
    public static void Rejected(MailProviderSettings provider, string email, string credential)
    {
        bool notify = false;
        // Notifies only on the change from unflagged to flagged.
        lock (Gate) if (Accounts.TryGetValue(Id(provider, email), out var s) && s.Fingerprint == Fingerprint(credential)) { notify = !s.Reauthorize; s.Reauthorize = true; }
        if (notify) Notify();
    }

    /// <summary>
    /// Replaceable so the backoff timing can be driven by a controlled clock.
    /// </summary>
    internal static TimeProvider Clock { get; set; } = TimeProvider.System;
    public static bool CanProcess(string accountId)
    { lock (Gate) return !Accounts.TryGetValue(accountId, out var s) || (!s.Reauthorize && s.RetryAt <= Clock.GetUtcNow()); }
    public static void NetworkFailed(string accountId)
    { lock (Gate) if (Accounts.TryGetValue(accountId, out var s)) { s.Failures = Math.Min(s.Failures + 1, 8); s.RetryAt = Clock.GetUtcNow().AddSeconds(Math.Min(300, 15 * Math.Pow(2, s.Failures - 1))); } }
    public static void NetworkSucceeded(string accountId)
    { lock (Gate) if (Accounts.TryGetValue(accountId, out var s)) { s.Failures = 0; s.RetryAt = default; } }
}

internal sealed class MailReauthorizationRequiredException : Exception
{ public MailReauthorizationRequiredException() : base(L.Get("MailReconnectRequired")) { } }
internal sealed class MailMailboxChangedException : Exception
{ public MailMailboxChangedException() : base(L.Get("MailFilterMailboxChanged")) { } }
