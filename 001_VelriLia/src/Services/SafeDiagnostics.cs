/*
 * Builds size-bounded error reports. CaptureFirstChance records the time, thread, action trail and
 * stack at the first throw of a matching COM exception, keyed weakly on the exception object.
 * Create later prefers that record over the exception's current stack when it walks the exception
 * tree. DiagnosticTrail keeps the latest user actions for both. All collection defers to
 * ErrorLogService.CollectionEnabled and clears held data when it is off. OAuthFailureAsync turns
 * an OAuth error response into a DiagnosticException with a fault code.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelriLia.Services;

public static class SafeDiagnostics
{
    /// <summary>
    /// Null means unknown, and ThreadInfo prints "unknown" for it.
    /// </summary>
    public static Func<bool?> IsMainThread { get; set; } = () => null;
    public static Func<(string AppVersion, string Platform)> EnvironmentInfo { get; set; } = () => ("unknown", Environment.OSVersion.Platform.ToString());
    private sealed record FirstFailure(string Time, string Thread, string Trail, string Stack);
    /// <summary>
    /// Weak keys: an entry never keeps its exception alive and disappears once that exception is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, FirstFailure> FirstFailures = [];
    /// <summary>
    /// A per-thread reentrancy guard: exceptions thrown while capturing would raise first-chance
    /// events again.
    /// </summary>
    [ThreadStatic] private static bool _capturing;

    private static string ThreadInfo()
    {
        bool? mainThread = null;
        try { mainThread = IsMainThread(); } catch { }
        return $"thread={Environment.CurrentManagedThreadId};pool={Thread.CurrentThread.IsThreadPoolThread};ui={mainThread?.ToString() ?? "unknown"}";
    }
    private static string StackFrames(Exception exception, int limit)
    {
        var frames = new StackTrace(exception, false).GetFrames();
        // Takes the first limit frames plus up to 12 later frames from VelriLia namespaces. For
        // example, 100 frames with limit 64 give frames 0 to 63 plus at most 12 app frames from 64
        // to 99.
        IEnumerable<StackFrame> selected = frames.Take(limit).Concat(frames.Skip(limit).Where(f => f.GetMethod()?.DeclaringType?.Namespace?.StartsWith("VelriLia", StringComparison.Ordinal) ?? false).Take(12));
        // Each frame is written as type, method and IL offset only.
        return string.Join('\n', selected.Select(f => { var m = f.GetMethod(); return $"{m?.DeclaringType?.FullName}.{m?.Name} IL={f.GetILOffset()}"; }));
    }

    public static void CaptureFirstChance(Exception exception)
    {
        if (_capturing || exception is not COMException || !ErrorLogService.CollectionEnabled()) return;
        _capturing = true;
        try
        {
            var stack = StackFrames(exception, 64);
            // Skips COM exceptions whose stack mentions none of these markers.
            if (!stack.Contains("Microsoft.Maui", StringComparison.Ordinal)
                && !stack.Contains("Microsoft.UI.Xaml", StringComparison.Ordinal)
                && !stack.Contains("VelriLia", StringComparison.Ordinal)
                && !stack.Contains("GesturePlatformManager", StringComparison.Ordinal)
                && !stack.Contains("UnsubscribeFromNative", StringComparison.Ordinal)) return;
            // GetValue keeps the first record if the same exception is captured again.
            FirstFailures.GetValue(exception, _ => new(DateTimeOffset.UtcNow.ToString("O"), ThreadInfo(), DiagnosticTrail.Snapshot(), stack));
            CrashDiagnostics.FirstChance(exception);
        }
        catch { }
        finally { _capturing = false; }
    }

    public static void ClearTransient()
    {
        FirstFailures.Clear();
        DiagnosticTrail.Clear();
    }

    public static ErrorReport Create(Exception exception, AppError error, string context)
    {
        var (version, platform) = EnvironmentInfo();
        var diagnostic = exception as DiagnosticException;
        var stack = new StringBuilder();
        stack.AppendLine("diagnostics-v2 " + ThreadInfo());
        if (exception is CloudSyncConflictException conflict) stack.AppendLine("cloud-sync-conflict category=" + conflict.Category);
        if (exception is CalendarSyncFailureException calendarFailure) stack.AppendLine(calendarFailure.SafeDetails);
        stack.AppendLine("Recent UI actions (report capture):").AppendLine(DiagnosticTrail.Snapshot());
        // Breadth-first walk over inner exceptions, capped at 8 nodes. Each node records the index
        // of the node that queued it, and the root uses -1.
        var pending = new Queue<(Exception Exception, int Parent)>();
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        pending.Enqueue((exception, -1));
        var count = 0;
        while (pending.Count > 0 && count < 8)
        {
            var (current, parent) = pending.Dequeue();
            // Identity comparison means cycles or shared inner exceptions are written once and
            // don't use up the cap.
            if (!seen.Add(current)) continue;
            var index = count++;
            // The HResult is printed as unsigned hex, so -1 becomes 0xFFFFFFFF.
            stack.AppendLine($"Exception[{index}] parent={parent} {current.GetType().FullName} HRESULT=0x{unchecked((uint)current.HResult):X8}");
            if (current is SocketException socket) stack.AppendLine($"SocketError:{socket.SocketErrorCode};NativeError:{socket.NativeErrorCode}");
            if (ErrorLogService.CollectionEnabled() && FirstFailures.TryGetValue(current, out var first))
            {
                stack.AppendLine($"FirstChance {first.Time} {first.Thread}");
                stack.AppendLine("UI actions at original throw:").AppendLine(first.Trail);
                stack.AppendLine(first.Stack);
            }
            else stack.AppendLine(StackFrames(current, 64));
            if (current is AggregateException aggregate)
            {
                // Queues at most 8 inner exceptions per AggregateException.
                foreach (var inner in aggregate.InnerExceptions.Take(8)) pending.Enqueue((inner, index));
            }
            else if (current.InnerException is not null) pending.Enqueue((current.InnerException, index));
        }
        // Items still queued mean the 8-node cap cut the tree short.
        if (pending.Count > 0) stack.AppendLine("[exception tree truncated]");

        var stage = diagnostic?.Stage ?? context;
        int? httpStatus = diagnostic?.HttpStatus;
        // A calendar protocol status overrides any status from the DiagnosticException.
        if (exception is CalendarSyncFailureException
            && exception.InnerException is CalendarProtocolException protocol)
        {
            httpStatus = protocol.HttpStatus;
        }
        // Falls back to the status of an HttpRequestException when no status is set yet.
        httpStatus ??= (exception as HttpRequestException)?.StatusCode is { } status ? (int)status : null;
        // A stage must be 1 to 100 letters, digits, underscores, dots or hyphens; otherwise it
        // becomes "app.operation".
        stage = Regex.IsMatch(stage, "^[a-zA-Z0-9_.-]{1,100}$") ? stage : "app.operation";
        var frames = stack.ToString();
        if (frames.Length > 9800) frames = frames[..9800] + "\n[diagnostics truncated]";
        var report = new ErrorReport(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.ToString("O"), error.Code, stage, version, platform, exception.GetType().FullName ?? "Exception", frames, httpStatus, diagnostic?.ProviderCode);
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Shrinks until the web-style JSON is at most 15,000 bytes or the frames are 512
        // characters or fewer. Each pass cuts 512 characters and adds a 24-character marker, a net
        // loss of 488.
        while (JsonSerializer.SerializeToUtf8Bytes(report, options).Length > 15_000 && report.Frames.Length > 512)
            report = report with { Frames = report.Frames[..^512] + "\n[diagnostics truncated]" };
        return report;
    }

    public static async Task<DiagnosticException> OAuthFailureAsync(HttpResponseMessage response, string stage)
    {
        string? code = null;
        try
        {
            // A body over 16 KiB throws here and is caught, which leaves code null and leads to
            // AUTH-104.
            await response.Content.LoadIntoBufferAsync(16 * 1024);
            var text = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String)
            {
                var network = value.GetString();
                // Only these OAuth error values are kept; any other value leaves code null.
                if (network is "invalid_grant" or "invalid_client" or "unauthorized_client" or "invalid_scope" or "access_denied" or "invalid_request") code = network;
            }
        }
        catch (Exception) { }
        var (faultCode, reason, action) = code switch
        {
            "invalid_grant" => ("AUTH-101", L.Get("S1742"), L.Get("S0660")),
            "invalid_client" or "unauthorized_client" => ("AUTH-102", L.Get("S1712"), L.Get("S1137")),
            "invalid_scope" or "access_denied" => ("AUTH-103", L.Get("S1747"), L.Get("S0715")),
            _ => ("AUTH-104", L.Get("S1710"), L.Get("S1129")),
        };
        // Carries the HTTP status and the matched OAuth code, or null.
        return new DiagnosticException(faultCode, reason, action, stage, (int)response.StatusCode, code);
    }
}

public static class DiagnosticTrail
{
    public static event Action<DiagnosticAction>? Recorded;
    private static readonly object Gate = new();
    private static readonly Queue<string> Actions = [];
    private static readonly long Started = Stopwatch.GetTimestamp();

    public static void Record(DiagnosticAction action)
    {
        // Subscribers hear every defined action even when collection is disabled.
        if (Enum.IsDefined(action)) Recorded?.Invoke(action);
        // Disabling collection wipes the stored trail on the next record.
        if (!ErrorLogService.CollectionEnabled()) { Clear(); return; }
        if (!Enum.IsDefined(action)) return;
        // Milliseconds since the type was first used, not wall-clock time.
        var elapsed = Stopwatch.GetElapsedTime(Started).TotalMilliseconds;
        string text;
        lock (Gate)
        {
            Actions.Enqueue($"+{elapsed:F0}ms {action} thread={Environment.CurrentManagedThreadId}");
            while (Actions.Count > 48) Actions.Dequeue();
            text = string.Join('\n', Actions);
        }
        CrashDiagnostics.Checkpoint(action, text);
    }

    public static string Snapshot()
    {
        // Returns the literal "disabled" and clears the trail while collection is off.
        if (!ErrorLogService.CollectionEnabled()) { Clear(); return "disabled"; }
        lock (Gate) return string.Join('\n', Actions);
    }
    public static void Clear() { lock (Gate) Actions.Clear(); }
}
