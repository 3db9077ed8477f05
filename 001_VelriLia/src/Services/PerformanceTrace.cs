/*
 * Collects per-operation timings and a capped list of action marks for one window at a time, which
 * PerformanceDiagnostics copies into each report. Start creates a fresh session and begins
 * recording. NextWindow clears counts and events between reports, and Stop ends recording while
 * leaving the last data readable. All state sits behind Gate, and a Measure scope writes back only
 * into the session it began in, and only while that session is current and recording.
 */
using System.Diagnostics;

namespace VelriLia.Services;

public sealed record PerformanceTiming(PerformanceOperation Operation, int Count, double TotalMs, double MaxMs, int Active);
public sealed record PerformanceEvent(double Ms, int Action);

/// <summary>Tracks only the current bounded UI stall window.</summary>
public static class PerformanceTrace
{
    private sealed class Session
    {
        /// <summary>
        /// Records are immutable, so every update replaces the dictionary entry.
        /// </summary>
        public readonly Dictionary<PerformanceOperation, PerformanceTiming> Timings = new();
        /// <summary>
        /// Marks are oldest first. Started is the origin for their Ms offsets and is reset each
        /// window.
        /// </summary>
        public readonly Queue<PerformanceEvent> Events = new();
        public long Started = Stopwatch.GetTimestamp();
    }

    private static readonly object Gate = new();
    private static Session? _session;
    /// <summary>
    /// Stop clears this flag but keeps _session, so Snapshot and Events still return the last
    /// window.
    /// </summary>
    private static bool _recording;

    public static void Start()
    {
        lock (Gate)
        {
            // A new session orphans every open scope of the previous one; their Dispose sees a
            // different session and records nothing.
            _session = new Session();
            _recording = true;
        }
    }

    public static void Stop() { lock (Gate) _recording = false; }

    public static void NextWindow()
    {
        lock (Gate)
        {
            if (_session == null) return;
            foreach (var operation in _session.Timings.Keys.ToArray())
                _session.Timings[operation] = new PerformanceTiming(operation, 0, 0, 0, _session.Timings[operation].Active);
            _session.Events.Clear();
            _session.Started = Stopwatch.GetTimestamp();
        }
    }

    public static void Mark(int action)
    {
        if (action is < 0 or > 28) return;
        lock (Gate)
        {
            if (!_recording || _session == null) return;
            // Ms is the offset from the window start. Past 240 marks the oldest are dropped, so
            // the newest remain.
            _session.Events.Enqueue(new PerformanceEvent(Stopwatch.GetElapsedTime(_session.Started).TotalMilliseconds, action));
            while (_session.Events.Count > 240) _session.Events.Dequeue();
        }
    }

    public static IReadOnlyList<PerformanceEvent> Events() { lock (Gate) return _session?.Events.ToArray() ?? []; }

    public static IReadOnlyList<PerformanceTiming> Snapshot()
    {
        // The timings are ordered by total time, heaviest first.
        lock (Gate) return _session?.Timings.Values.OrderByDescending(x => x.TotalMs).ToArray() ?? [];
    }

    /// <summary>
    /// Returns null when not recording. C# allows using on a null resource, so callers need no
    /// check.
    /// </summary>
    public static IDisposable? Measure(PerformanceOperation operation)
    {
        lock (Gate)
        {
            if (!_recording || _session == null) return null;
            var current = _session.Timings.GetValueOrDefault(operation) ?? new PerformanceTiming(operation, 0, 0, 0, 0);
            _session.Timings[operation] = current with { Active = current.Active + 1 };
            return new Scope(_session, operation);
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly Session _session;
        private readonly PerformanceOperation _operation;
        private readonly long _started;
        private int _disposed;
        public Scope(Session session, PerformanceOperation operation) { _session = session; _operation = operation; _started = Stopwatch.GetTimestamp(); }
        public void Dispose()
        {
            // A repeated Dispose does nothing, so Active is decremented once per scope.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (Gate)
            {
                if (!_recording || !ReferenceEquals(_session, PerformanceTrace._session)) return;
                var elapsed = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
                var current = _session.Timings[_operation];
                // For example, a 40 ms call into Count 2, TotalMs 30, MaxMs 20 gives Count 3,
                // TotalMs 70, MaxMs 40.
                _session.Timings[_operation] = current with { Count = current.Count + 1, TotalMs = current.TotalMs + elapsed, MaxMs = Math.Max(current.MaxMs, elapsed), Active = current.Active - 1 };
            }
        }
    }
}
