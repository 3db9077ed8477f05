/*
 * Samples the app's own process once a second while enabled, groups the samples into fixed
 * windows, appends each window as a JSON line to a rotating local log and, in send mode, also
 * posts it to a report endpoint. ConfigureAsync starts, restarts or stops the background RunAsync
 * worker according to PerformanceSettings.Mode, swapping its cancellation source under Gate.
 * RunAsync reads operation timings and action marks from PerformanceTrace and moves it to a new
 * window after each report. Progress and results reach the UI through the Summary text, which all
 * writers share under Gate.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace VelriLia.Services;

/// <summary>Runs on-demand metrics and bounded UI stallwatch traces for slowness reports.</summary>
public static class PerformanceDiagnostics
{
    /// <summary>
    /// Guards _cancellation, _worker swaps and _summary; it is held only briefly and never across
    /// an await.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Serializes whole ConfigureAsync calls, so only one caller at a time stops the old worker and
    /// starts a new one, even when settings change quickly.
    /// </summary>
    private static readonly SemaphoreSlim Lifecycle = new(1, 1);
    private static CancellationTokenSource? _cancellation;
    private static Task? _worker;
    /// <summary>
    /// 0 or 1, set atomically so the trail subscription below happens once however often Initialize
    /// is called.
    /// </summary>
    private static int _initialized;
    private static string _summary = "";
    /// <summary>
    /// The internal setters let other code in the assembly swap the HTTP client and shorten or
    /// lengthen the sampling window.
    /// </summary>
    internal static HttpClient Http { get; set; } = new();
    internal static TimeSpan WindowDuration { get; set; } = TimeSpan.FromSeconds(60);
    public static string Summary { get { lock (Gate) return _summary; } }
    public static string LogPath => Path.Combine(FileSystem.AppDataDirectory, "performance.jsonl");

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        // Each trail action becomes a timestamped mark in the current trace window; Mark drops it
        // when nothing is recording or the value is outside 0..28.
        DiagnosticTrail.Recorded += action => PerformanceTrace.Mark((int)action);
        // Not awaited, so the first configuration does not block the caller.
        _ = ConfigureAsync();
    }

    public static async Task ConfigureAsync()
    {
        // Cancelling before waiting on Lifecycle makes a running worker begin stopping at once,
        // not only after a queued ConfigureAsync finishes.
        lock (Gate)
        {
            _cancellation?.Cancel();
        }

        await Lifecycle.WaitAsync();
        try
        {
            lock (Gate)
            {
                // Cancel again inside the semaphore, because a worker started by another call
                // while this one waited must also stop.
                _cancellation?.Cancel();
            }

            // The old worker must fully finish, including its PerformanceTrace.Stop, before the
            // new one calls Start; otherwise the late Stop would turn off recording for the new
            // session.
            if (_worker != null) await _worker;
            lock (Gate)
            {
                _cancellation?.Dispose();
                _cancellation = null;
                // When disabled, _worker keeps the finished task, so the next call's await returns
                // immediately.
                if (PerformanceSettings.Mode == PerformanceMode.Disabled) _summary = L.Get("S1365");
                else
                {
                    // The mode is captured once per worker; SendAsync still rechecks the live
                    // setting before posting.
                    var mode = PerformanceSettings.Mode;
                    var cancellation = _cancellation = new CancellationTokenSource();
                    _summary = L.Get("S1454");
                    // Task.Run keeps sampling off the caller's thread, which matters because the
                    // UI probe measures how late the main thread runs work.
                    _worker = Task.Run(() => RunAsync(mode, cancellation.Token));
                }
            }
        }
        finally { Lifecycle.Release(); }
    }

    private static void Status(string text) { lock (Gate) _summary = text; }

    /// <summary>
    /// The outer loop produces one report per window and the inner loop one sample per second. The
    /// session id is shared by every window of this worker, while each report gets its own id.
    /// </summary>
    private static async Task RunAsync(PerformanceMode mode, CancellationToken token)
    {
        var session = Guid.NewGuid().ToString("N");
        // The probe and its start time live outside the window loop, so a main-thread stall that
        // crosses a window boundary keeps being measured.
        Task<double>? probe = null;
        var upload = Task.CompletedTask;
        long probeStart = 0;
        try
        {
            PerformanceTrace.Start();
            while (!token.IsCancellationRequested)
            {
                var clock = Stopwatch.StartNew();
                var samples = new List<PerformanceSample>(60);
                TimeSpan? previousCpu = null;
                var previousSecond = 0.0;
                var gc = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };
                var allocations = GC.GetTotalAllocatedBytes(false);
                while (clock.Elapsed < WindowDuration)
                {
                    // Cancellation surfaces here as OperationCanceledException, which is how the
                    // worker leaves mid-window.
                    await Task.Delay(1000, token).ConfigureAwait(false);
                    var seconds = clock.Elapsed.TotalSeconds;
                    double? cpu = null;
                    double? memory = null;
                    try
                    {
                        using var process = Process.GetCurrentProcess();
                        memory = process.WorkingSet64 / 1048576.0;
                        var total = process.TotalProcessorTime;
                        // CPU time over wall time, spread across all cores. For example, 0.5 s of
                        // CPU in 1.0 s on 4 processors gives 12.5. The first sample of each window
                        // has no earlier reading, so its cpu stays null; the clamp absorbs timing
                        // jitter.
                        if (previousCpu != null) cpu = Math.Clamp((total - previousCpu.Value).TotalSeconds / (seconds - previousSecond) / Environment.ProcessorCount * 100, 0, 100);
                        previousCpu = total;
                    }
                    catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
                    var ui = 0.0;
                    // A finished probe reports how long its callback waited for the main thread.
                    // An unfinished one reports the time since it was posted and marks the sample
                    // stalled. For example, a 3.4 s block gives samples of about 1000, 2000 and
                    // 3000 ms stalled, then about 3400 not stalled.
                    if (probe != null)
                    {
                        ui = probe.IsCompletedSuccessfully ? probe.Result : Stopwatch.GetElapsedTime(probeStart).TotalMilliseconds;
                        if (probe.IsCompleted) probe = null;
                    }
                    var stalled = probe != null;
                    // A new probe is posted only after the previous one completed, so this worker
                    // keeps at most one callback queued on the main thread.
                    if (probe == null)
                    {
                        probeStart = Stopwatch.GetTimestamp();
                        var start = probeStart;
                        var completion = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
                        probe = completion.Task;
                        MainThread.BeginInvokeOnMainThread(() => completion.TrySetResult(Stopwatch.GetElapsedTime(start).TotalMilliseconds));
                    }
                    var current = GC.GetTotalAllocatedBytes(false);
                    // Allocation and GC figures are deltas since the previous sample. The lag
                    // value is how far the one-second delay overshot, so 1.25 s between samples
                    // gives 250 ms. The last field lists the operations inside a Measure scope at
                    // this moment.
                    samples.Add(new PerformanceSample(seconds,
                        cpu, memory, GC.GetTotalMemory(false) / 1048576.0, Math.Max(0, current - allocations) / 1048576.0,
                        GC.CollectionCount(0) - gc[0], GC.CollectionCount(1) - gc[1], GC.CollectionCount(2) - gc[2],
                        ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount, ui, stalled,
                        Math.Max(.0, (seconds - previousSecond) * 1000 - 1000), PerformanceTrace.Snapshot().Where(x => x.Active > 0).Select(x => (int)x.Operation).ToArray()));
                    allocations = current;
                    for (var i = 0; i < 3; i++) gc[i] = GC.CollectionCount(i);
                    previousSecond = seconds;
                }
                var end = Guid.NewGuid().ToString("N");
                var version = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
                var os = DeviceInfo.Current.Platform.ToString();
                var systemVersion = DeviceInfo.Current.VersionString;
                var processors = Environment.ProcessorCount;
                var report = new PerformanceReport(end, session, version, os, systemVersion, processors, clock.Elapsed.TotalSeconds,
                    samples.ToArray(), PerformanceTrace.Snapshot().ToArray(), PerformanceTrace.Events().ToArray());
                // Timings and events are reset only after being copied into the report; in-flight
                // operations keep their Active counts.
                PerformanceTrace.NextWindow();
                // A window that completes while stopping is discarded rather than saved.
                token.ThrowIfCancellationRequested();
                await SaveAsync(report, token).ConfigureAwait(false);
                // The status shows the window's peak UI delay and peak working set, using 0 when
                // memory could not be read.
                var details = L.F("S1230",
                    (samples.Max(x => x.UiMs)).ToString("F0", L.Culture),
                    (samples.Max(x => x.MemoryMb) ?? 0).ToString("F0", L.Culture));
                Status(details + L.Get("S1487"));
                // Only one upload runs at a time. If the previous post is still running, this
                // window is saved locally but not sent. The upload is not awaited, so sampling
                // continues during it.
                if (mode == PerformanceMode.Send && upload.IsCompleted) upload = SendAsync(report, details, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { Status(L.Get("S1363")); }
        finally
        {
            // Recording stops even on failure, so Measure and Mark become no-ops until the next
            // Start.
            PerformanceTrace.Stop();
            // The worker task completes only after its last post, which ConfigureAsync relies on
            // when it awaits the worker.
            await upload.ConfigureAwait(false);
        }
    }

    private static async Task SendAsync(PerformanceReport report, string details, CancellationToken token)
    {
        // The setting may have changed since the worker captured its mode, so it is read again
        // before sending.
        if (PerformanceSettings.Mode != PerformanceMode.Send) return;
        try
        {
            token.ThrowIfCancellationRequested();
            using var response = await Http.PostAsJsonAsync("https://reports.example/api/performance", report, token).ConfigureAwait(false);
            // The result overwrites the summary with the same window details plus a success or
            // failure note.
            Status(details + (response.IsSuccessStatusCode ? L.Get("S1489") : L.Get("S1488")));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { Status(details + L.Get("S1486")); }
    }

    private static async Task SaveAsync(PerformanceReport report, CancellationToken token)
    {
        var path = LogPath;
        // Once the log reaches 2 MiB (2 × 1024 × 1024 bytes), the files shift up one suffix before
        // the append: .2 to .3, .1 to .2, and the live log to .1, overwriting the old .3. Because
        // the check runs before writing, a file can pass 2 MiB by one report.
        if (File.Exists(path) && new FileInfo(path).Length >= 2097152)
        {
            for (var i = 3; i >= 1; i--)
            {
                var source = i == 1 ? path : path + "." + (i - 1);
                if (File.Exists(source)) File.Move(source, path + "." + i, true);
            }
        }
        // Each report is written as one line of JSON, using web naming.
        await File.AppendAllTextAsync(path, JsonSerializer.Serialize(report, JsonSerializerOptions.Web) + "\n", token).ConfigureAwait(false);
    }
}
