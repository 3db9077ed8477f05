using System.Net.Http.Json;

namespace VelriLia.Services;

// Sends collected error reports to the support server over a POST
// channel. sent marks reports already delivered. Returns how many collected
// reports have been delivered, how many were collected, and whether every
// collected report was sent.
internal static class SupportLogSender
{
    private static readonly HttpClient Http =
        new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    internal static async Task<(int pending, int total, bool complete)> SendAsync(HashSet<string> sent)
    {
        if (ErrorReportingSettings.Mode == ErrorReportingMode.Off)
            throw new InvalidOperationException(L.Get("PrivacyReportsBlocked"));
        // Collect unique reports across the rotated log files
        var reports = new Dictionary<string, ErrorReport>();
        // Files are read oldest first and TryAdd keeps the first copy, so a duplicate Id keeps its
        // oldest report.
        foreach (var name in new[] {
            "error_log.3.ini", "error_log.2.ini", "error_log.1.ini", "error_log.ini" })
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, name);
            if (!File.Exists(path)) continue;
            // Sending never locks or truncates the diagnostic log it reads from.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(file);
            for (string? line; (line = await reader.ReadLineAsync()) != null; )
            {
                if (!line.StartsWith("report=", StringComparison.Ordinal)) continue;
                try
                {
                    var report = System.Text.Json.JsonSerializer.Deserialize<ErrorReport>(
                        line.Substring(7));
                    if (report != null) reports.TryAdd(report.Id, report);
                }
                catch (System.Text.Json.JsonException)
                {
                    // A malformed line is skipped rather than blocking the rest.
                }
            }
        }
        // Here pending counts collected reports already delivered, and rises with each new
        // success; reports no longer in the logs are not counted.
        var pending = reports.Keys.Count(sent.Contains);
        foreach (var report in reports.Values)
        {
            // Checked before every post so turning reporting off stops a send part way.
            if (ErrorReportingSettings.Mode == ErrorReportingMode.Off)
                return (pending, reports.Count, false);
            if (sent.Contains(report.Id))
                continue;
            try
            {
                using var response = await Http.PostAsJsonAsync(
                    "https://reports.example/api/reports", report);
                // Sending stops at the first failure; later reports wait for the next call, and
                // sent keeps the ones already delivered.
                if (!response.IsSuccessStatusCode)
                    return (pending, reports.Count, false); // retried on the next send
                sent.Add(report.Id);
                pending++;
            }
            catch (HttpRequestException)
            {
                return (pending, reports.Count, false); // offline, retried later
            }
            catch (TaskCanceledException)
            {
                return (pending, reports.Count, false);
            }
        }
        return (pending, reports.Count, true);
    }
}
