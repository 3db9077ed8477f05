/*
 * Persists small JSON diagnostics about navigation and crashes into a directory fixed by the first
 * Initialize call. Checkpoint throttles navigation actions and keeps only the latest in a pending
 * slot. A background worker writes that slot as diagnostic-session.json after 100 ms pauses.
 * First-chance and fatal exceptions are written synchronously as reports, and ReadFatal reads the
 * fatal one back. Gate guards the files and CheckpointGate guards the checkpoint state. Clear
 * raises a generation counter so that checkpoints taken before it are dropped.
 */
using System.Text.Json;

namespace VelriLia.Services;

public static class CrashDiagnostics
{
    private static readonly object Gate = new();
    private static readonly object CheckpointGate = new();
    /// <summary>
    /// One id per process run, stamped into every checkpoint file.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N");
    private static CheckpointData? _pendingCheckpoint;
    private static bool _checkpointRunning;
    /// <summary>
    /// Stamped into each checkpoint; a checkpoint whose generation no longer matches was made
    /// before a Clear and is skipped.
    /// </summary>
    private static long _checkpointGeneration;
    private static Task _checkpointWorker = Task.CompletedTask;
    private static string? _directory;
    private static long _lastCheckpoint;
    private static long _lastFirstChance;
    /// <summary>
    /// Per-thread flag set while an exception report is saved, so exceptions raised by the writer
    /// itself do not start another report on that thread.
    /// </summary>
    [ThreadStatic] private static bool _writing;

    public static void Initialize(string directory)
    {
        try
        {
            lock (Gate)
            {
                // Only the first Initialize takes effect; later calls keep the original directory.
                if (_directory != null) return;
                _directory = directory;
                // When collection is off, files left from earlier runs are removed instead.
                if (!ErrorLogService.CollectionEnabled()) { Clear(); return; }
                Directory.CreateDirectory(directory);
                var session = Path.Combine(directory, "diagnostic-session.json");
                // The last run's final checkpoint is kept as the .previous file, so the trail
                // before a crash survives the restart.
                if (File.Exists(session))
                    File.Move(session, Path.Combine(directory, "diagnostic-session.previous.json"), overwrite: true);
            }
        }
        catch { /* Diagnostics never delay application startup. */ }
    }

    public static void Checkpoint(DiagnosticAction action, string trail)
    {
        if (_writing || _directory == null) return;
        try
        {
            if (!ErrorLogService.CollectionEnabled()) return;
            lock (CheckpointGate)
            {
                long now = Environment.TickCount64;
                // Important actions bypass the throttle below.
                bool important = action is DiagnosticAction.StartingLogin or DiagnosticAction.StartedLinking
                    or DiagnosticAction.OpenMail
                    or DiagnosticAction.AccountConnecting or DiagnosticAction.AccountSufficient
                    or DiagnosticAction.AccountInsufficient or DiagnosticAction.AccountConnected;
                // Other actions are dropped within 1000 ms of the last accepted one, e.g. accepted
                // at 5000, dropped at 5600, accepted at 6100.
                if (!important && now - _lastCheckpoint < 1000) return;
                _lastCheckpoint = now;
                // Overwrites any checkpoint not yet written, so only the newest one reaches disk.
                _pendingCheckpoint = new CheckpointData(DateTimeOffset.UtcNow, action, trail, _checkpointGeneration);
                // Only one worker runs at a time; it stops itself once it finds nothing pending.
                if (!_checkpointRunning)
                {
                    _checkpointRunning = true;
                    _checkpointWorker = Task.Run(PersistCheckpointsAsync);
                }
            }
        }
        catch { /* Diagnostics are not allowed to alter the application flow. */ }
    }

    internal static Task FlushCheckpointsAsync()
    {
        // Returns the worker current at this moment; a checkpoint queued after it finishes starts
        // a new worker.
        lock (CheckpointGate) return _checkpointWorker;
    }

    private static async Task PersistCheckpointsAsync()
    {
        while (true)
        {
            // The pause lets a burst of checkpoints collapse into a single write.
            await Task.Delay(100).ConfigureAwait(false);
            CheckpointData? checkpoint;
            lock (CheckpointGate)
            {
                checkpoint = _pendingCheckpoint;
                _pendingCheckpoint = null;
                // Clearing the running flag under the same lock as taking the slot means a
                // concurrent Checkpoint either leaves its value for this loop or starts a new
                // worker.
                if (checkpoint == null)
                {
                    _checkpointRunning = false;
                    return;
                }
            }
            try
            {
                lock (Gate)
                {
                    // Locks are taken in the order Gate then CheckpointGate, the same order as in
                    // Clear.
                    lock (CheckpointGate) { if (checkpoint.Generation != _checkpointGeneration) continue; }
                    if (!ErrorLogService.CollectionEnabled()) continue;
                    (string device, string release) = SafeDiagnostics.EnvironmentInfo();
                    Write("diagnostic-session.json", new
                    {
                        session = Session, time = checkpoint.Time, device,
                        release, action = checkpoint.Action.ToString(), trail = checkpoint.Trail
                    }, durable: false);
                }
            }
            catch { /* The next checkpoint will retry without blocking navigation. */ }
        }
    }

    public static void FirstChance(Exception exception)
    {
        if (_writing || _directory == null) return;
        lock (Gate)
        {
            long now = Environment.TickCount64;
            // At most one first-chance report is saved every 5 seconds.
            if (now - _lastFirstChance < 5000) return;
            _lastFirstChance = now;
            SaveException(exception, "app.first-chance", "diagnostic-first-chance.json");
        }
    }

    public static void Fatal(Exception exception, string stage) =>
        SaveException(exception, stage, "diagnostic-fatal.json");

    public static ErrorReport? ReadFatal()
    {
        try
        {
            if (_directory == null || !ErrorLogService.CollectionEnabled()) return null;
            lock (Gate)
            {
                string path = Path.Combine(_directory, "diagnostic-fatal.json");
                // Files over 32 KiB are ignored, matching the size cap in Write.
                if (!File.Exists(path) || new FileInfo(path).Length > 32 * 1024) return null;
                return JsonSerializer.Deserialize<ErrorReport>(File.ReadAllText(path));
            }
        }
        catch { return null; }
    }

    private static void SaveException(Exception exception, string stage, string name)
    {
        if (_writing || _directory == null) return;
        _writing = true;
        try
        {
            if (!ErrorLogService.CollectionEnabled()) return;
            // Every saved report carries the fixed code APP-900.
            var error = new AppError("APP-900", L.Get("S1362"));
            var report = SafeDiagnostics.Create(exception, error, stage);
            lock (Gate) Write(name, report);
        }
        catch { /* A failing crash writer must not hide the original exception. */ }
        finally { _writing = false; }
    }

    private static void Write<T>(string name, T value, bool durable = true)
    {
        if (_directory == null || !ErrorLogService.CollectionEnabled()) return;
        Directory.CreateDirectory(_directory);
        string path = Path.Combine(_directory, name);
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value);
        // Payloads over 32 KiB are silently not written.
        if (data.Length > 32 * 1024) return;
        // Writing to .tmp and then moving it over the target means readers see either the old file
        // or the complete new one.
        string temp = path + ".tmp";
        using (var stream = new FileStream(
            temp, FileMode.Create, FileAccess.Write, FileShare.Read, 4096,
            durable ? FileOptions.WriteThrough : FileOptions.None))
        {
            stream.Write(data);
            // Durable writes are flushed through to disk before the move.
            stream.Flush(durable);
        }
        File.Move(temp, path, overwrite: true);
    }

    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                // The new generation invalidates a checkpoint a worker has already taken but not
                // yet written.
                lock (CheckpointGate) { _checkpointGeneration++; _pendingCheckpoint = null; }
                if (_directory == null) return;
                foreach (var file in new[] { "diagnostic-session.json", "diagnostic-session.previous.json",
                    "diagnostic-first-chance.json", "diagnostic-fatal.json" })
                    foreach (var path in new[] { file, file + ".tmp" })
                        File.Delete(Path.Combine(_directory, path));
            }
        }
        catch { /* Clearing diagnostics must not affect the running application. */ }
    }

    private sealed record CheckpointData(
        DateTimeOffset Time, DiagnosticAction Action, string Trail, long Generation);
}
