/*
 * Keeps in-memory IMAP counters per numbered account label and channel (connections, bytes, sync
 * runs, IDLE sessions and cycles) and appends them as JSON-line snapshots to a log in the profile
 * data directory. Callers get a protocol logger from Logger and report sync and IDLE events
 * through SyncCompleted, IdleConnected, IdleDisconnected and IdleCycle; each resolves the same
 * shared bucket through Get. A timer flushes snapshots, and FlushAsync and ClearAsync share
 * FileGate so a clear and a write never overlap. For the yandex idle channel alone, the last
 * protocol lines are kept and written to a second log when ProtocolFailureAsync reports an error.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MailKit;

namespace VelriLia.Services;

internal static class ImapDiagnostics
{
    /// <summary>
    /// Not readonly because ClearAsync resets it; every snapshot carries it as the start of the
    /// measured window.
    /// </summary>
    static DateTimeOffset StartedAt = DateTimeOffset.Now;
    /// <summary>
    /// Keys are "label:channel", e.g. "yandex-1:idle" or "yandex-1:sync-inbox"; buckets are created
    /// on first use and are never removed.
    /// </summary>
    static readonly ConcurrentDictionary<string, Bucket> Buckets = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an account id to its per-provider ordinal for the life of the process; ClearAsync
    /// leaves it untouched, so labels stay stable across clears.
    /// </summary>
    static readonly Dictionary<string, int> Accounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Accounts is a plain Dictionary, so every read and write of it goes through this lock.
    /// </summary>
    static readonly object AccountGate = new();
    static readonly SemaphoreSlim FileGate = new(1, 1);
    static readonly SemaphoreSlim ProtocolFileGate = new(1, 1);
    /// <summary>
    /// Once a log reaches its limit it is moved to a ".1" file, overwriting the older one, so at
    /// most two generations of each log exist.
    /// </summary>
    const long MaximumFileBytes = 4L * 1024 * 1024;
    const long MaximumProtocolFileBytes = 256L * 1024;
    /// <summary>
    /// The trace is a ring of at most this many recent lines; older lines are dropped.
    /// </summary>
    const int MaximumTraceLines = 32;
    /// <summary>
    /// Held in a static field so the timer stays alive; the first tick comes one minute after
    /// creation, then every five minutes, and the returned task is discarded because FlushCoreAsync
    /// swallows its own errors.
    /// </summary>
    static readonly Timer FlushTimer = new(_ => _ = FlushAsync(), null,
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5));

    public static string LogPath => Path.Combine(ProfileStorage.DataDirectory, "imap-diagnostics.jsonl");
    public static string ProtocolLogPath => Path.Combine(ProfileStorage.DataDirectory, "imap-protocol-diagnostics.jsonl");

    /// <summary>
    /// Every call returns a new logger, but loggers for the same account and channel share one
    /// bucket; the trace condition matches the filter in ProtocolFailureAsync, so only traced
    /// channels can be reported there.
    /// </summary>
    public static IProtocolLogger Logger(MailProviderSettings provider, string channel)
    {
        var bucket = Get(provider, channel);
        var captureTrace = provider.Key.Equals("yandex", StringComparison.OrdinalIgnoreCase)
            && channel.Equals("idle", StringComparison.OrdinalIgnoreCase);
        return new CountingProtocolLogger(bucket, captureTrace);
    }

    public static async Task ProtocolFailureAsync(MailProviderSettings provider, string channel, Exception error)
    {
        if (!provider.Key.Equals("yandex", StringComparison.OrdinalIgnoreCase)
            || !channel.Equals("idle", StringComparison.OrdinalIgnoreCase))
            return;
        var bucket = Get(provider, channel);
        string[] trace;
        // Copied under the lock because the logger may be enqueuing lines on another thread at the
        // same time.
        lock (bucket.TraceGate) trace = [.. bucket.ProtocolTrace];
        var lastServer = trace.LastOrDefault();
        // With an empty trace lastServer is null, the comparison is false, and the category comes
        // from the exception type instead.
        var category = lastServer?.StartsWith("S * BYE", StringComparison.Ordinal) == true
            ? "server-bye" : ProtocolFailureCategory(error);
        var record = JsonSerializer.Serialize(new
        {
            Schema = 1, Time = DateTimeOffset.Now, Provider = provider.Key, Channel = channel,
            Error = error.GetType().FullName, Category = category, Trace = trace
        });
        await ProtocolFileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(ProfileStorage.DataDirectory);
            // The protocol log rotates at 256 KiB; the append below then starts a new file.
            if (File.Exists(ProtocolLogPath) && new FileInfo(ProtocolLogPath).Length >= MaximumProtocolFileBytes)
                File.Move(ProtocolLogPath, ProtocolLogPath + ".1", true);
            await File.AppendAllTextAsync(ProtocolLogPath, record + Environment.NewLine).ConfigureAwait(false);
        }
        catch { }
        finally { ProtocolFileGate.Release(); }
    }

    /// <summary>
    /// Sync counters go to a bucket per folder kind, e.g. "sync-inbox"; a negative elapsed time or
    /// message count is clamped to zero.
    /// </summary>
    public static void SyncCompleted(MailProviderSettings provider, string folderId, TimeSpan elapsed, bool success,
        int newMessages, bool fullReconcile)
    {
        var bucket = Get(provider, "sync-" + FolderKind(folderId));
        Interlocked.Increment(ref bucket.SyncRuns);
        if (!success) Interlocked.Increment(ref bucket.SyncFailures);
        Interlocked.Add(ref bucket.SyncMilliseconds, Math.Max(0, (long)elapsed.TotalMilliseconds));
        Interlocked.Add(ref bucket.NewMessages, Math.Max(0, newMessages));
        if (fullReconcile) Interlocked.Increment(ref bucket.FullReconciles);
    }

    /// <summary>
    /// The returned tick must be passed back to IdleDisconnected as started; the bucket also keeps
    /// it so a flush can count time for a session that is still open.
    /// </summary>
    public static long IdleConnected(MailProviderSettings provider)
    {
        var bucket = Get(provider, "idle");
        Interlocked.Increment(ref bucket.IdleSessions);
        Interlocked.Increment(ref bucket.ActiveIdle);
        var startedTick = Environment.TickCount64;
        Interlocked.Exchange(ref bucket.ActiveIdleStartedTick, startedTick);
        return startedTick;
    }

    public static void IdleDisconnected(MailProviderSettings provider, long started, bool failed, bool rotated = false)
    {
        var bucket = Get(provider, "idle");
        // TickCount64 is monotonic milliseconds: started 10000 and now 70000 adds 60000.
        Interlocked.Add(ref bucket.IdleConnectedMilliseconds, Math.Max(0, Environment.TickCount64 - started));
        if (failed) Interlocked.Increment(ref bucket.IdleFailures);
        if (rotated) Interlocked.Increment(ref bucket.IdleRotations);
        // Zero means no open session, so later flushes stop adding live time for this bucket.
        Interlocked.Exchange(ref bucket.ActiveIdleStartedTick, 0);
        Interlocked.Decrement(ref bucket.ActiveIdle);
    }

    public static void IdleCycle(MailProviderSettings provider, bool polling, bool changed)
    {
        var bucket = Get(provider, "idle");
        if (polling) Interlocked.Increment(ref bucket.PollCycles);
        else Interlocked.Increment(ref bucket.IdleCycles);
        if (changed) Interlocked.Increment(ref bucket.ChangeSignals);
    }

    public static Task FlushAsync() => FlushCoreAsync();

    /// <summary>
    /// Waits for FileGate without a timeout, so a clear runs after any flush in progress rather
    /// than being skipped.
    /// </summary>
    public static async Task ClearAsync()
    {
        await FileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            StartedAt = DateTimeOffset.Now;
            foreach (var bucket in Buckets.Values)
            {
                Interlocked.Exchange(ref bucket.Connections, 0);
                Interlocked.Exchange(ref bucket.ClientBytes, 0);
                Interlocked.Exchange(ref bucket.ServerBytes, 0);
                Interlocked.Exchange(ref bucket.SyncRuns, 0);
                Interlocked.Exchange(ref bucket.SyncFailures, 0);
                Interlocked.Exchange(ref bucket.SyncMilliseconds, 0);
                Interlocked.Exchange(ref bucket.NewMessages, 0);
                Interlocked.Exchange(ref bucket.FullReconciles, 0);
                Interlocked.Exchange(ref bucket.IdleSessions, 0);
                Interlocked.Exchange(ref bucket.IdleFailures, 0);
                Interlocked.Exchange(ref bucket.IdleRotations, 0);
                Interlocked.Exchange(ref bucket.IdleCycles, 0);
                Interlocked.Exchange(ref bucket.PollCycles, 0);
                Interlocked.Exchange(ref bucket.ChangeSignals, 0);
                Interlocked.Exchange(ref bucket.IdleConnectedMilliseconds, 0);
                // ActiveIdle is not reset because those sessions are still open; their start tick
                // moves to now so later flushes count only time since the clear.
                if (Interlocked.Read(ref bucket.ActiveIdle) > 0)
                    Interlocked.Exchange(ref bucket.ActiveIdleStartedTick, Environment.TickCount64);
            }
            // Both logs and their rotated copies are deleted, inside the same try whose catch
            // ignores failures.
            if (File.Exists(LogPath)) File.Delete(LogPath);
            if (File.Exists(LogPath + ".1")) File.Delete(LogPath + ".1");
            if (File.Exists(ProtocolLogPath)) File.Delete(ProtocolLogPath);
            if (File.Exists(ProtocolLogPath + ".1")) File.Delete(ProtocolLogPath + ".1");
        }
        catch { }
        finally { FileGate.Release(); }
    }

    static Bucket Get(MailProviderSettings provider, string channel)
    {
        // Reading the field forces the timer to exist before any counter is recorded.
        _ = FlushTimer;
        var account = AccountLabel(provider);
        return Buckets.GetOrAdd(account + ":" + channel, _ => new Bucket());
    }

    /// <summary>
    /// Enqueue then trim keeps the newest MaximumTraceLines lines in arrival order.
    /// </summary>
    static void AddTrace(Bucket bucket, string line)
    {
        lock (bucket.TraceGate)
        {
            bucket.ProtocolTrace.Enqueue(line);
            while (bucket.ProtocolTrace.Count > MaximumTraceLines) bucket.ProtocolTrace.Dequeue();
        }
    }

    /// <summary>
    /// Arms are tried in order, so each message-text test on ImapProtocolException must stay above
    /// the bare ImapProtocolException arm, which would otherwise catch all of them as "protocol".
    /// </summary>
    static string ProtocolFailureCategory(Exception error) => error switch
    {
        TimeoutException => "timeout",
        MailKit.Net.Imap.ImapProtocolException parserError when parserError.Message.Contains("unexpectedly disconnected", StringComparison.OrdinalIgnoreCase) => "disconnected",
        MailKit.Net.Imap.ImapProtocolException parserError when parserError.Message.Contains("unexpected atom", StringComparison.OrdinalIgnoreCase) => "unexpected-atom",
        MailKit.Net.Imap.ImapProtocolException parserError when parserError.Message.Contains("unexpected flag", StringComparison.OrdinalIgnoreCase) => "unexpected-flag",
        MailKit.Net.Imap.ImapProtocolException parserError when parserError.Message.Contains("unexpected qstring", StringComparison.OrdinalIgnoreCase) => "unexpected-qstring",
        MailKit.Net.Imap.ImapProtocolException parserError when parserError.Message.Contains("unexpected literal", StringComparison.OrdinalIgnoreCase) => "unexpected-literal",
        MailKit.Net.Imap.ImapProtocolException parserError when parserError.Message.Contains("unexpected token", StringComparison.OrdinalIgnoreCase) => "unexpected-token",
        MailKit.Net.Imap.ImapProtocolException => "protocol",
        IOException => "io",
        _ => "other"
    };

    /// <summary>
    /// The number is one more than the count of ids already stored that begin with the provider key
    /// and a colon: with "yandex:a" stored, "yandex:b" gets 2 and the label "yandex-2".
    /// </summary>
    static string AccountLabel(MailProviderSettings provider)
    {
        var id = provider.AccountId;
        lock (AccountGate)
        {
            if (!Accounts.TryGetValue(id, out var number))
            {
                number = Accounts.Count(item => item.Key.StartsWith(provider.Key + ":", StringComparison.OrdinalIgnoreCase)) + 1;
                Accounts[id] = number;
            }
            return provider.Key + "-" + number;
        }
    }

    static async Task FlushCoreAsync()
    {
        // A zero timeout means a tick that finds a flush or clear holding the gate skips this
        // round instead of queueing; nothing is written before any bucket exists.
        if (Buckets.IsEmpty || !await FileGate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            var captured = DateTimeOffset.Now;
            // Ordering by key gives the buckets a stable order in every line.
            var snapshots = Buckets.OrderBy(item => item.Key, StringComparer.Ordinal)
                .Select(item =>
                {
                    // The key is split back at its first colon, and the provider is the label text
                    // before its first dash, so "yandex-1:idle" yields account "yandex-1",
                    // provider "yandex", channel "idle".
                    var split = item.Key.IndexOf(':');
                    var account = split < 0 ? item.Key : item.Key[..split];
                    var channel = split < 0 ? "unknown" : item.Key[(split + 1)..];
                    var dash = account.IndexOf('-');
                    var provider = dash < 0 ? account : account[..dash];
                    var b = item.Value;
                    var idleConnected = Interlocked.Read(ref b.IdleConnectedMilliseconds);
                    var activeStarted = Interlocked.Read(ref b.ActiveIdleStartedTick);
                    // Adds the running time of an open session, e.g. 45000 ms recorded plus 15000
                    // ms open reports 60000.
                    if (activeStarted > 0) idleConnected += Math.Max(0, Environment.TickCount64 - activeStarted);
                    return new BucketSnapshot(
                        account, provider, channel,
                        Interlocked.Read(ref b.Connections),
                        Interlocked.Read(ref b.ClientBytes),
                        Interlocked.Read(ref b.ServerBytes),
                        Interlocked.Read(ref b.SyncRuns),
                        Interlocked.Read(ref b.SyncFailures),
                        Interlocked.Read(ref b.SyncMilliseconds),
                        Interlocked.Read(ref b.NewMessages),
                        Interlocked.Read(ref b.FullReconciles),
                        Interlocked.Read(ref b.IdleSessions),
                        Interlocked.Read(ref b.IdleFailures),
                        Interlocked.Read(ref b.IdleRotations),
                        Interlocked.Read(ref b.IdleCycles),
                        Interlocked.Read(ref b.PollCycles),
                        Interlocked.Read(ref b.ChangeSignals),
                        idleConnected,
                        Interlocked.Read(ref b.ActiveIdle));
                }).ToArray();
            Directory.CreateDirectory(ProfileStorage.DataDirectory);
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length >= MaximumFileBytes)
                File.Move(LogPath, LogPath + ".1", true);
            // Each flush writes one JSON line holding every bucket.
            var line = JsonSerializer.Serialize(new DiagnosticSnapshot(2, StartedAt, captured, snapshots));
            await File.AppendAllTextAsync(LogPath, line + Environment.NewLine).ConfigureAwait(false);
        }
        catch { }
        finally { FileGate.Release(); }
    }

    /// <summary>
    /// Every folder id other than the three listed maps to "custom", so all such folders share one
    /// bucket.
    /// </summary>
    static string FolderKind(string folderId) => folderId switch
    { "inbox" => "inbox", "sent" => "sent", "spam" => "spam", _ => "custom" };

    /// <summary>
    /// Counters are plain longs changed only through Interlocked calls, so they need no lock; only
    /// the trace queue is guarded by TraceGate.
    /// </summary>
    sealed class Bucket
    {
        public long Connections, ClientBytes, ServerBytes;
        public long SyncRuns, SyncFailures, SyncMilliseconds, NewMessages, FullReconciles;
        public long IdleSessions, IdleFailures, IdleRotations, IdleCycles, PollCycles, ChangeSignals;
        public long IdleConnectedMilliseconds;
        public long ActiveIdle;
        public long ActiveIdleStartedTick;
        public readonly object TraceGate = new();
        public readonly Queue<string> ProtocolTrace = new();
    }

    /// <summary>
    /// No start tick is recorded; a live session's time is already added into
    /// IdleConnectedMilliseconds.
    /// </summary>
    sealed record BucketSnapshot(string Account, string Provider, string Channel,
        long Connections, long ClientBytes, long ServerBytes,
        long SyncRuns, long SyncFailures, long SyncMilliseconds, long NewMessages, long FullReconciles,
        long IdleSessions, long IdleFailures, long IdleRotations, long IdleCycles, long PollCycles, long ChangeSignals,
        long IdleConnectedMilliseconds, long ActiveIdle);

    sealed record DiagnosticSnapshot(int Schema, DateTimeOffset StartedAt, DateTimeOffset CapturedAt, BucketSnapshot[] Buckets);

    /// <summary>
    /// Counts connections and bytes into the shared bucket and, when tracing is on, also forwards
    /// each call to a SafeImapProtocolTrace whose output lines go to AddTrace.
    /// </summary>
    sealed class CountingProtocolLogger : IProtocolLogger
    {
        readonly Bucket _bucket;
        readonly SafeImapProtocolTrace? _safeTrace;
        IAuthenticationSecretDetector? _authenticationSecretDetector;
        public CountingProtocolLogger(Bucket bucket, bool captureSafeTrace)
        {
            _bucket = bucket;
            if (captureSafeTrace)
                _safeTrace = new SafeImapProtocolTrace(line => AddTrace(bucket, line));
        }
        public IAuthenticationSecretDetector? AuthenticationSecretDetector
        {
            get => _authenticationSecretDetector;
            // The detector is forwarded so the inner trace receives the same one as this logger.
            set { _authenticationSecretDetector = value; if (_safeTrace is not null) _safeTrace.AuthenticationSecretDetector = value; }
        }
        public void LogConnect(Uri uri) { Interlocked.Increment(ref _bucket.Connections); _safeTrace?.LogConnect(uri); }
        /// <summary>
        /// Only count is added, so a buffer slice is measured by its length whatever its offset.
        /// </summary>
        public void LogClient(byte[] buffer, int offset, int count) { Interlocked.Add(ref _bucket.ClientBytes, count); _safeTrace?.LogClient(buffer, offset, count); }
        public void LogServer(byte[] buffer, int offset, int count) { Interlocked.Add(ref _bucket.ServerBytes, count); _safeTrace?.LogServer(buffer, offset, count); }
        /// <summary>
        /// Nothing to release; the bucket is shared and outlives this logger.
        /// </summary>
        public void Dispose() { }
    }
}
