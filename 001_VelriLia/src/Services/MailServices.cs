/*
 * Manages IMAP connections and reads. It reuses logged-in sessions, decides which errors are worth
 * retrying, and sets how often to poll and back off when IDLE fails. It also tracks network
 * outages per host and limits how many reads run at once. For search, it turns a mail search query
 * into a server SEARCH and merges server hits with local ones. Callers take a lease on a pooled
 * session, do their reads through MailNetworkRecovery.ReadAsync, and dispose the lease with
 * Complete called to keep the session; without Complete the session is dropped.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using VelriLia.Models;
using VelriLia.ViewModels;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace VelriLia.Services;
public sealed record MailServerSearchResult(
    IReadOnlyList<MailMessageSummary> Messages, bool Incomplete);
/// <summary>Bounded reusable IMAP sessions keyed by exact account and lane.</summary>
internal sealed class ImapSessionPool : IAsyncDisposable
{
    /// <summary>
    /// One pooled connection. Gate allows a single lease at a time, and every read or write of
    /// Client, LastUsed and CredentialHash happens while Gate is held.
    /// </summary>
    private sealed class Slot
    {
        internal ImapClient? Client;
        internal readonly SemaphoreSlim Gate = new(1, 1);
        internal DateTime LastUsed;
        internal string CredentialHash = "";
    }
    /// <summary>
    /// Dispose hands the release callback whether Complete was called first, so a lease disposed
    /// without Complete makes the pool throw the client away.
    /// </summary>
    internal sealed class Lease(ImapClient client, Action<bool> release) : IDisposable
    {
        public ImapClient Client { get; } = client;
        private bool _success;
        public void Complete() => _success = true;
        public void Dispose() => release(_success);
    }
    private static readonly TimeSpan IdleConnectionLifetime = TimeSpan.FromMinutes(2);
    private readonly ConcurrentDictionary<string, Slot> _slots = new();
    private readonly Timer _cleanup;
    private volatile bool _disposed;

    public ImapSessionPool()
    {
        // Runs every minute. Wait(0) skips any slot that is currently leased, so only idle clients
        // older than two minutes are disposed, and never one in use.
        _cleanup = new Timer(_ =>
        {
            foreach (var slot in _slots.Values)
                if (slot.Gate.Wait(0))
                {
                    try
                    {
                        if (DateTime.UtcNow - slot.LastUsed > IdleConnectionLifetime)
                        {
                            slot.Client?.Dispose();
                            slot.Client = null;
                        }
                    }
                    finally { slot.Gate.Release(); }
                }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }
    public async Task<Lease> AcquireAsync(MailProviderSettings provider, string email,
        string password, string lane, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        MailAccountHealth.Check(provider, email, password);
        // Host, port, trimmed lower-case email and lane make the key, so different lanes of one
        // account get separate sessions that can run in parallel.
        var key = $"{provider.ImapHost}:{provider.ImapPort}:{email.Trim().ToLowerInvariant()}:{lane}";
        var slot = _slots.GetOrAdd(key, _ => new Slot());
        // If cancelled while waiting here, nothing has been taken yet, so there is nothing to
        // release or audit.
        await slot.Gate.WaitAsync(token);
        // Lane "sync" is audited as mail.sync, "body" and "search" as mail.read, and any other
        // lane as mail.flags.
        var audit = AccessHistory.Begin(lane == "sync" ? "mail.sync" :
            lane is "body" or "search" ? "mail.read" : "mail.flags", email);
        try
        {
            // Checked again after the wait, since the pool may have been disposed or the account
            // state may have changed while this caller was queued.
            ObjectDisposedException.ThrowIf(_disposed, this);
            MailAccountHealth.Check(provider, email, password);
            // Only a SHA-256 hash of the password is kept; a changed password gives a different
            // hash and forces a fresh login below.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
            if (slot.Client is not null && (!slot.Client.IsConnected || !slot.Client.IsAuthenticated ||
                slot.CredentialHash != hash || DateTime.UtcNow - slot.LastUsed > IdleConnectionLifetime))
            { slot.Client.Dispose(); slot.Client = null; }
            // Probes a reused session. A transient failure drops it and falls through to
            // reconnect, while any other failure goes to the catch block, which frees the slot.
            if (slot.Client is not null)
                try { await slot.Client.NoOpAsync(token); }
                catch (Exception ex) when (!token.IsCancellationRequested && MailConnectionRecovery.IsTransient(ex))
                { slot.Client.Dispose(); slot.Client = null; }
            if (slot.Client is null)
            {
                slot.Client = MailTlsPolicy.Configure(new ImapClient(ImapDiagnostics.Logger(provider, lane))
                { Timeout = 30000 });
                // The 20-second deadline covers connect and authentication together, separate from
                // the 30-second per-command timeout set on the client.
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
                connect.CancelAfter(TimeSpan.FromSeconds(20));
                try
                {
                    await slot.Client.ConnectAsync(provider.ImapHost,
                        provider.ImapPort, SecureSocketOptions.SslOnConnect, connect.Token);
                    await YandexOAuthService.AuthenticateAsync(slot.Client, provider,
                        email, password, connect.Token, false);
                }
                catch (Exception ex) when (MailConnectionRecovery.IsConnectionCancellation(
                    ex, token, connect.Token))
                {
                    // Becomes OperationCanceledException if the caller cancelled, otherwise
                    // TimeoutException for the 20-second deadline.
                    throw MailConnectionRecovery.ConnectionCancellation(ex, token);
                }
                slot.CredentialHash = hash;
            }
            // The callback completes the audit only on success, drops the client on failure,
            // stamps LastUsed for the idle sweep and frees the slot for the next caller.
            return new Lease(slot.Client, success =>
            { if (success) audit.Complete(); audit.Dispose(); if (!success) {
                    slot.Client?.Dispose();
                    slot.Client = null;
                } slot.LastUsed = DateTime.UtcNow; slot.Gate.Release(); });
        }
        catch
        {
            // Any failure before the lease is handed out leaves no half-open client behind and
            // releases the gate so the slot is not stuck.
            audit.Dispose();
            slot.Client?.Dispose();
            slot.Client = null;
            slot.Gate.Release();
            throw;
        }
    }
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        await _cleanup.DisposeAsync();
        // Waiting on each gate means disposal blocks until outstanding leases are returned.
        foreach (var slot in _slots.Values)
        {
            await slot.Gate.WaitAsync();
            try { slot.Client?.Dispose(); slot.Client = null; }
            finally { slot.Gate.Release(); }
        }
    }
}
internal static class MailConnectionRecovery
{
    public static bool IsConnectionCancellation(Exception error, CancellationToken caller,
        CancellationToken deadline)
    {
        // A cancelled wrapper only counts when one of the two tokens actually fired.
        if (!caller.IsCancellationRequested && !deadline.IsCancellationRequested) return false;
        // Walks inward through SslHandshakeException and IOException wrappers. It is true only on
        // reaching a bare OperationCanceledException; one with its own inner exception, or any
        // other type, gives false.
        for (var ex = error; ex is not null; ex = ex.InnerException)
        {
            if (ex is OperationCanceledException) return ex.InnerException is null;
            if (ex is not (SslHandshakeException or IOException)) return false;
        }
        return false;
    }
    public static Exception ConnectionCancellation(Exception error, CancellationToken caller)
        => caller.IsCancellationRequested
            ? new OperationCanceledException("IMAP connection cancelled", error, caller)
            : new TimeoutException("IMAP connection timed out", error);
    /// <summary>Separates a host reset from certificate or authentication failures.</summary>
    public static bool IsTransient(Exception error)
    {
        // A handshake failure with no inner exception, such as a rejected certificate, is never
        // retried. Otherwise every inner exception must be IO, socket or timeout, and an
        // OperationCanceledException is accepted only after a TimeoutException has appeared higher
        // in the chain.
        if (error is SslHandshakeException handshake)
        {
            if (handshake.InnerException is null) return false;
            var timedOut = false;
            for (var ex = handshake.InnerException; ex is not null; ex = ex.InnerException)
            {
                if (ex is TimeoutException) timedOut = true;
                if (ex is OperationCanceledException && timedOut) continue;
                if (ex is not (IOException or SocketException or TimeoutException)) return false;
            }
            return true;
        }
        return error is IOException or SocketException or TimeoutException
            or ImapProtocolException or ServiceNotConnectedException;
    }
    /// <summary>Retries at most two times, releasing the reader before each back-off delay.</summary>
    public static async Task<T> RetryReadAsync<T>(
        Func<CancellationToken, Task<T>> read, CancellationToken token,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= Task.Delay;
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return await read(token).ConfigureAwait(false); }
            catch (Exception error) when (attempt < 2 && !token.IsCancellationRequested
                && IsTransient(error))
            {
                // 2 << attempt gives 2 s after the first failure and 4 s after the second; a third
                // failure is thrown to the caller.
                await delay(TimeSpan.FromSeconds(2 << attempt), token).ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Ordinal prefix checks. "mail.periodic" has no trailing dot, so any context starting with
    /// that text matches.
    /// </summary>
    public static bool IsBackground(string context) => context.StartsWith("mail.periodic", StringComparison.Ordinal)
        || context.StartsWith("mail.idle.", StringComparison.Ordinal)
        || context.StartsWith("mail.sync.", StringComparison.Ordinal)
        || context.StartsWith("mail.startup-sync", StringComparison.Ordinal)
        || context.StartsWith("mail.resume-", StringComparison.Ordinal)
        || context == "mail.folders.discovery";
}
/// <summary>SPECIAL-USE discovery timing is owned by the IMAP server; the client only bounds how long it waits.</summary>
internal static class MailFolderDiscovery
{
    public static async Task<T?> TryReadAsync<T>(
        Func<Task<T>> discover, CancellationToken token) where T : class
    {
        token.ThrowIfCancellationRequested();
        // Only a timeout outside caller cancellation turns into null; every other error, and
        // cancellation, still propagates.
        try { return await discover().ConfigureAwait(false); }
        catch (TimeoutException) when (!token.IsCancellationRequested) { return null; }
    }
}
/// <summary>Separates one expected server-side Yandex rotation from a host that is genuinely unable to IDLE.</summary>
internal sealed class MailIdleRecoveryPolicy
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan YandexPollInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan IdleRenewalInterval = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan SecondaryFolderSyncInterval = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan FullReconcileInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan YandexRotationDelay = TimeSpan.FromSeconds(1);
    private readonly Queue<DateTimeOffset> _failures = new();
    private DateTimeOffset _pollUntil;
    private DateTimeOffset? _healthySince;
    private int _consecutive;

    /// <summary>
    /// The provider keyed "yandex" never uses IDLE, even when the server advertises it.
    /// </summary>
    public static bool ShouldUseIdle(string providerKey, bool serverAdvertisesIdle)
        => serverAdvertisesIdle && !providerKey.Equals("yandex", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For that provider, a protocol, IO or disconnect error during NOOP counts as an expected
    /// rotation rather than a failure.
    /// </summary>
    public static bool IsExpectedYandexRotation(string providerKey, bool duringNoOp, Exception error)
        => duringNoOp && providerKey.Equals("yandex", StringComparison.OrdinalIgnoreCase)
            && error is ImapProtocolException or IOException or ServiceNotConnectedException;
    public bool Polling(DateTimeOffset now) => now < _pollUntil;
    /// <summary>
    /// Keeps failures from the last ten minutes; a third within that window switches to polling for
    /// 15 minutes. Backoff is 5·2^(n−1) seconds with n capped at 6 and the result capped at 120 s,
    /// plus up to 20% jitter. For example, n = 3 with jitter 0.5 gives 20 × 1.1 = 22 s.
    /// </summary>
    public TimeSpan Failed(DateTimeOffset now, double jitter)
    {
        _healthySince = null;
        while (_failures.TryPeek(out var oldest) && now - oldest > TimeSpan.FromMinutes(10))
            _failures.Dequeue();
        _failures.Enqueue(now);
        if (_failures.Count >= 3) _pollUntil = now.AddMinutes(15);
        _consecutive = Math.Min(_consecutive + 1, 6);
        return TimeSpan.FromSeconds(Math.Min(120, 5 * Math.Pow(2, _consecutive - 1))
            * (1 + Math.Clamp(jitter, 0, 1) * 0.2));
    }
    /// <summary>
    /// The consecutive count resets only after one unbroken minute of health, because Failed clears
    /// the start time.
    /// </summary>
    public void Healthy(DateTimeOffset now)
    {
        _healthySince ??= now;
        if (now - _healthySince >= TimeSpan.FromMinutes(1)) _consecutive = 0;
    }
}
/// <summary>Turns an abrupt IDLE death into one bounded incremental reconcile before polling is re-enabled.</summary>
internal sealed class MailReconnectReconcileState
{
    private enum MailReconnectSyncKind { None, Incremental, Full }
    /// <summary>
    /// Starts at Full, so the first connection always does a full reconcile.
    /// </summary>
    private MailReconnectSyncKind _required = MailReconnectSyncKind.Full;
    public bool RequiresReconcile => _required != MailReconnectSyncKind.None;
    public bool RequiresFullReconcile => _required == MailReconnectSyncKind.Full;
    public void Synchronized() => _required = MailReconnectSyncKind.None;
    /// <summary>
    /// Only raises None to Incremental; a pending Full is never downgraded.
    /// </summary>
    public void ConnectionFailed()
    {
        if (_required == MailReconnectSyncKind.None) _required = MailReconnectSyncKind.Incremental;
    }
}
internal static class MailNetworkRecovery
{
    /// <summary>
    /// Process-wide limit of two reads in flight across all hosts and accounts.
    /// </summary>
    private static readonly SemaphoreSlim Readers = new(2, 2);
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by host string. Since is when the outage began; LastNotification is when it was last
    /// logged.
    /// </summary>
    private static readonly Dictionary<string, (DateTimeOffset Since, DateTimeOffset LastNotification)> Outages = new();
    internal static TimeProvider Clock { get; set; } = TimeProvider.System;
    public static event Action? Changed;
    public static string Status
    {
        get
        {
            // A required login takes precedence over the outage message, and the status is empty
            // when there are no outages.
            if (MailAccountHealth.NeedsLogin) return L.Get("MailReconnectRequired");
            lock (Gate) return Outages.Count == 0 ? "" : L.Get("S0876");
        }
    }
    public static async Task WaitForNetworkAsync(string host, CancellationToken token)
    {
        // Local-only or constrained access counts as offline too; the host is marked failed every
        // two seconds until full internet returns.
        while (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess
               is Microsoft.Maui.Networking.NetworkAccess.None
               or Microsoft.Maui.Networking.NetworkAccess.Local
               or Microsoft.Maui.Networking.NetworkAccess.ConstrainedInternet)
        { SetFailure(host); await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false); }
        token.ThrowIfCancellationRequested();
    }
    static MailNetworkRecovery() => MailAccountHealth.Reset += ForgetAccount;
    /// <summary>
    /// Handler exceptions are swallowed so a faulty subscriber cannot break recovery.
    /// </summary>
    private static void Notify() { try { Changed?.Invoke(); } catch { } }
    private static void SetFailure(string host)
    {
        var changed = false;
        // TryAdd keeps the original Since across repeated failures. MinValue makes the first
        // persistent log eligible as soon as the five-minute threshold is reached.
        lock (Gate) changed = Outages.TryAdd(host, (Clock.GetUtcNow(), DateTimeOffset.MinValue));
        if (changed) Notify();
    }
    public static void Success(string host)
    {
        bool changed; lock (Gate) changed = Outages.Remove(host); if (changed) Notify();
    }
    public static void ForgetAccount(string accountId)
    {
        // Removes only keys of the form accountId + ":" + rest.
        lock (Gate)
            foreach (var key in Outages.Keys.Where(key => key.StartsWith(
                accountId + ":", StringComparison.Ordinal)).ToArray()) Outages.Remove(key);
        Notify();
    }
    public static async Task FailureAsync(string host, Exception error)
    {
        // A non-transient error means the host answered, so any outage for it is cleared instead.
        if (!MailConnectionRecovery.IsTransient(error)) { Success(host); return; }
        SetFailure(host);
        var notify = false;
        lock (Gate)
        {
            var now = Clock.GetUtcNow();
            // Logs once an outage is at least five minutes old, then at most every 15 minutes.
            // With failures at minutes 0, 5, 12 and 20, logs are written at 5 and 20.
            if (Outages.TryGetValue(host, out var state)
                && now - state.Since >= TimeSpan.FromMinutes(5)
                && now - state.LastNotification >= TimeSpan.FromMinutes(15))
            {
                Outages[host] = (state.Since, now);
                notify = true;
            }
        }
        if (notify) await ErrorLogService.LogAsync(
            error, "mail.connection.persistent", acceptDuplicate: true).ConfigureAwait(false);
    }
    public static async Task<T> ReadAsync<T>(
        string host, Func<CancellationToken, Task<T>> read, CancellationToken token)
    {
        try
        {
            // Each attempt waits for network, takes a reader slot and runs the read. The finally
            // block frees the slot before RetryReadAsync sleeps, and a success clears the host's
            // outage.
            return await MailConnectionRecovery.RetryReadAsync(async ct =>
            {
                using (PerformanceTrace.Measure(PerformanceOperation.NetworkWait))
                    await WaitForNetworkAsync(host, ct).ConfigureAwait(false);
                using (PerformanceTrace.Measure(PerformanceOperation.ReadQueue))
                    await Readers.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    using (PerformanceTrace.Measure(PerformanceOperation.MailRead))
                    {
                        var result = await read(ct).ConfigureAwait(false); Success(host); return result; }
                }
                catch (Exception error) when (!ct.IsCancellationRequested)
                {
                    // Cancellation skips this, so a cancelled read is never recorded as an outage.
                    await FailureAsync(host, error).ConfigureAwait(false);
                    throw;
                }
                finally { Readers.Release(); }
            }, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancelled read clears the host's outage so no stale indicator remains.
            Success(host);
            throw;
        }
    }
}
/// <summary>Adapts ElraTra filters to server SEARCH and merges pages with a cache by account-folder-UID.</summary>
internal static class MailServerSearchPolicy
{
    public static SearchQuery Build(MailSearchQuery query)
    {
        // Attachment and antivirus filters have no server equivalent here; MatchesMetadata applies
        // them locally.
        var remote = SearchQuery.NotDeleted;
        // Each token may match independently, preserving local multi-term tolerance.
        foreach (var term in Words(query.Text)) remote = remote.And(SearchQuery.MessageContains(term));
        foreach (var term in Words(query.Sender)) remote = remote.And(SearchQuery.FromContains(term));
        foreach (var term in Words(query.Subject)) remote = remote.And(SearchQuery.SubjectContains(term));
        if (query.OnlyUnread) remote = remote.And(SearchQuery.NotSeen);
        if (query.OnlyFlagged) remote = remote.And(SearchQuery.Flagged);
        // Each date bound is widened by one day because server SEARCH compares whole dates. The
        // server result is a superset that MatchesMetadata trims to the exact From and Until
        // instants.
        if (query.From is { } from) remote = remote.And(SearchQuery.DeliveredAfter(from.Date.AddDays(-1)));
        if (query.Until is { } until) remote = remote.And(SearchQuery.DeliveredBefore(until.Date.AddDays(1)));
        return remote;
    }
    private static IEnumerable<string> Words(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var terms = MailSearchQuery.Terms(text);
        // When Terms finds nothing, the whole trimmed text is used as one term.
        return terms is { Length: > 0 } ? terms : [text.Trim()];
    }
    public static bool MatchesMetadata(MailSearchQuery query, MailMessageSummary message)
        => (query.From is null || message.ReceivedAt >= query.From.Value)
            && (query.Until is null || message.ReceivedAt < query.Until.Value)
            && (!query.OnlyAttachments || message.HasAttachments)
            && (!query.OnlyUnread || message.IsUnread) && (!query.OnlyFlagged || message.IsFlagged)
            && (!query.OnlyUnscanned || !message.IsAntivirusChecked);
    /// <summary>
    /// Email is trimmed and lower-cased so the same message from both sources gives the same key.
    /// </summary>
    public static string Key(MailMessageSummary message)
        => $"{message.AccountEmail.Trim().ToLowerInvariant()}:{message.FolderId}:{message.RemoteUid}";
    public static IReadOnlyList<MailMessageSummary> Merge(
        IEnumerable<MailMessageSummary> local, IEnumerable<MailMessageSummary> remote, int limit)
        => remote.Concat(local).DistinctBy(Key).OrderByDescending(m => m.ReceivedAt).Take(limit).ToArray();
}
