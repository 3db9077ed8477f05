/*
 * Collects calendar-sync diagnostics in an ambient trace and turns them into one exception
 * carrying a reduced text report. A CalendarSyncTrace installs itself as current for the async
 * flow when constructed and puts back the previous trace on Dispose. This lets the static Request
 * record into the active trace without one being passed in. Failures are recorded on the instance.
 * Build returns null when there were none, otherwise it wraps the first failure together with the
 * options, counters, kept failure lines and recent requests.
 */
using System.Diagnostics;
using System.Text;

namespace VelriLia.Services;

public sealed class CalendarProtocolException : InvalidOperationException
{
    public CalendarProtocolException(string message, string stage, int? httpStatus = null)
        : base(message)
    {
        Stage = stage;
        HttpStatus = httpStatus;
    }

    public string Stage { get; }
    public int? HttpStatus { get; }
}

public sealed class CalendarSyncFailureException(string safeDetails, Exception cause)
    : Exception(L.Get("C0582"), cause)
{
    public string SafeDetails { get; } = safeDetails;
}

public sealed class CalendarSyncTrace : IDisposable
{
    /// <summary>
    /// AsyncLocal gives each async flow its own current trace, so parallel syncs do not mix their
    /// requests.
    /// </summary>
    private static readonly AsyncLocal<CalendarSyncTrace?> Current = new();

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CalendarSyncTrace? _previous;
    private readonly Queue<string> _requests = new();
    private readonly List<string> _failures = [];
    /// <summary>
    /// Maps each URL to a small ordinal so request lines identify resources by number instead of by
    /// URL.
    /// </summary>
    private readonly Dictionary<string, int> _resources = [];
    private Exception? _firstFailure;
    private int _requestCount;
    private int _failureCount;
    private string _options = "";

    public CalendarSyncTrace()
    {
        _previous = Current.Value;
        Current.Value = this;
    }

    public void Options(bool receive, bool write, bool deletions, bool automatic, int accounts)
        => _options = $"receive={receive};write={write};deletions={deletions};automatic={automatic};accounts={accounts}";

    public static void Request(string method, string provider, string url, bool oauth, bool create, string? etag,
        int? status, long milliseconds, long? bytes)
    {
        var trace = Current.Value;
        if (trace == null) return;
        // The first new URL gets Count 0 + 1 = 1 and the next distinct one gets 2; a repeated URL
        // reuses its number.
        if (!trace._resources.TryGetValue(url, out var resource))
            trace._resources[url] = resource = trace._resources.Count + 1;
        // Method, provider and ETag are reduced to fixed labels, so only known values appear in
        // the report.
        var safeMethod = method is "PROPFIND" or "REPORT" or "PUT" or "GET" or "DELETE" ? method : "OTHER";
        var safeProvider = provider is "yandex" or "mail" ? provider : "other";
        // Null becomes "none", "" becomes "empty", a value starting with "W/" becomes "weak", and
        // anything else becomes "present".
        var safeEtag = etag == null ? "none" : etag.Length == 0 ? "empty" : etag.StartsWith("W/", StringComparison.Ordinal) ? "weak" : "present";
        trace._requests.Enqueue($"request={++trace._requestCount};resource={resource};provider={safeProvider};method={safeMethod};oauth={oauth};create={create};ifMatch={safeEtag};http={status?.ToString() ?? "none"};ms={milliseconds};responseBytes={bytes?.ToString() ?? "unknown"}");
        while (trace._requests.Count > 24) trace._requests.Dequeue();
    }

    public void Failure(string stage, Exception error, bool linked = false, bool pending = false, bool deleted = false)
    {
        // Only the first exception becomes the cause in Build; later ones are only counted and
        // described.
        _firstFailure ??= error;
        _failureCount++;
        string safeStage =
            stage is "discovery" or "exchange" or "resource" or "cycle" ? stage : "unknown";
        // At most 12 lines are stored, but _failureCount keeps rising, so each line's number is
        // its position among all failures.
        if (_failures.Count < 12)
        {
            var protocol = error as CalendarProtocolException;
            _failures.Add($"failure={_failureCount};stage={safeStage};protocol={protocol?.Stage ?? "none"};http={protocol?.HttpStatus?.ToString() ?? "none"};type={error.GetType().Name};hresult={error.HResult:X8};linked={linked};pending={pending};deleted={deleted}");
        }
    }

    public CalendarSyncFailureException? Build()
    {
        // Null means no failure was recorded during the trace.
        if (_firstFailure == null) return null;
        var details = new StringBuilder("calendar-sync-v1\n")
            .AppendLine(_options)
            .AppendLine($"elapsedMs={_clock.ElapsedMilliseconds};requests={_requestCount};failures={_failureCount};recentRequests={_requests.Count}")
            .AppendLine(string.Join('\n', _failures))
            .AppendLine(string.Join('\n', _requests));
        return new CalendarSyncFailureException(details.ToString(), _firstFailure);
    }

    /// <summary>
    /// Restores the trace that was current at construction, so nested traces unwind to their
    /// parent.
    /// </summary>
    public void Dispose() => Current.Value = _previous;
}
