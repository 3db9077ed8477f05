/*
 * Decides when a captured error report is offered to the user or posted to the diagnostics
 * endpoint. Initialize runs once: it wires logging and diagnostics callbacks and subscribes to
 * ErrorLogService.ReportAvailable, which queues one error and report pair on the main thread and
 * calls PresentAsync. PresentAsync waits, rechecks state, and then either posts the report itself
 * in Automatic mode or hands it to Presenter along with a send callback. Shared static flags keep
 * this in order: _showing allows one prompt at a time, _lastPrompt spaces prompts at least two
 * minutes apart, and _sending lets SettingsChanged cancel a post in flight.
 */
using Microsoft.Maui.ApplicationModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;

namespace VelriLia.Services;

public static class ErrorReportPrompt
{
    /// <summary>
    /// Redirects are not followed, so a 3xx answer counts as a failed send, and each post gives up
    /// after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private static bool _active, _showing, _initialized;
    private static DateTime _lastPrompt;
    /// <summary>
    /// Holds at most one queued report; a newer error overwrites it unless the queued one has a
    /// fatal stage.
    /// </summary>
    private static (AppError Error, ErrorReport Report)? _pending;
    private static CancellationTokenSource? _sending;
    /// <summary>
    /// Receives the error, its report and a callback that posts the report and returns whether it
    /// succeeded.
    /// </summary>
    public static Func<AppError, ErrorReport, Func<Task<bool>>, Task>? Presenter { get; set; }
    public static event Action? DismissRequested;

    public static void Initialize()
    {
        // A second call would subscribe ReportAvailable again, so later calls return here.
        if (_initialized) return;
        _initialized = true;
        // One-time migration: if reporting was already Off, log saving is switched off too, and
        // the flag keeps this from running again.
        if (!ProfileStorage.Get("privacy.logs.migrated", false))
        {
            if (ErrorReportingSettings.Mode == ErrorReportingMode.Off) PrivacyPreferences.SaveLogs = false;
            ProfileStorage.Set("privacy.logs.migrated", true);
        }
        ErrorLogService.CollectionEnabled = () => PrivacyPreferences.SaveLogs;
        SafeDiagnostics.IsMainThread = () => MainThread.IsMainThread;
        SafeDiagnostics.EnvironmentInfo = () => (
            typeof(ErrorReportPrompt).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? AppInfo.Current.VersionString,
            DeviceInfo.Current.Platform + " " + DeviceInfo.Current.VersionString);
        ErrorLogService.ReportAvailable += (error, report) => MainThread.BeginInvokeOnMainThread(() =>
        {
            // Drops the error while a prompt is showing or within two minutes of the last one. For
            // example, with a prompt at 10:00:00, an error at 10:01:30 is dropped and one at
            // 10:02:01 is queued.
            if (ErrorReportingSettings.Mode == ErrorReportingMode.Off || _showing || DateTime.UtcNow - _lastPrompt < TimeSpan.FromMinutes(2)) return;
            // A queued fatal-stage report is kept rather than replaced by a later ordinary error.
            if (_pending?.Report.Stage is "windows.ui" or "app.unhandled") return;
            _pending = (error, report);
            _ = PresentAsync();
        });
    }
    public static void SettingsChanged()
    {
        SafeDiagnostics.ClearTransient();
        if (ErrorReportingSettings.Mode == ErrorReportingMode.Off) CrashDiagnostics.Clear();
        // Drops the queued report, cancels any post in flight and asks the UI to close an open
        // prompt.
        _pending = null;
        _sending?.Cancel();
        DismissRequested?.Invoke();
    }
    public static void RestoreFatal()
    {
        try
        {
            if (ErrorReportingSettings.Mode == ErrorReportingMode.Off) return;
            var report = CrashDiagnostics.ReadFatal();
            if (report is null || report.Stage is not ("windows.ui" or "app.unhandled")) return;
            if (Preferences.Default.Get("diagnostics.last-fatal-prompt", "") == report.Id) return;
            Preferences.Default.Set("diagnostics.last-fatal-prompt", report.Id);
            // Queued only; it is shown the next time PresentAsync runs.
            _pending = (new AppError(report.Code, L.Get("S1258")), report);
        }
        catch { }
    }

    public static void SetActive(bool active)
    {
        _active = active;
        // Activating retries any report that was queued while inactive.
        if (active) _ = PresentAsync();
    }

    private static async Task<bool> SendAsync(ErrorReport report)
    {
        if (ErrorReportingSettings.Mode == ErrorReportingMode.Off) return false;
        using var cancellation = new CancellationTokenSource();
        // Published so that SettingsChanged can cancel it. The finally block clears it only if no
        // later send has replaced it.
        _sending = cancellation;
        try
        {
            // Any exception, including cancellation or timeout, yields false.
            using var response = await Http.PostAsJsonAsync("https://diagnostics.example/api/reports", report, cancellation.Token);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
        finally { if (_sending == cancellation) _sending = null; }
    }

    public static async Task<bool> RequestCalendarReportAsync(CalendarSyncFailureException failure)
    {
        // Returns true once the presenter finishes, whether or not the user chose to send.
        if (ErrorReportingSettings.Mode == ErrorReportingMode.Off || _showing || Presenter is null) return false;
        _showing = true;
        try
        {
            var error = new AppError("CAL-001", L.Get("S0739"));
            var report = SafeDiagnostics.Create(failure, error, "calendar.sync");
            await Presenter(error, report, () => SendAsync(report));
            return true;
        }
        finally { _showing = false; }
    }

    private static async Task PresentAsync()
    {
        if (!_active || _showing || _pending is null) return;
        _showing = true;
        try
        {
            // State can change during the delay (deactivation, SettingsChanged clearing _pending),
            // so it is checked again afterwards.
            await Task.Delay(1500);
            if (!_active || _pending is not { } pending) return;
            // Cleared before presenting so that the same report is never shown twice. If no page
            // exists, it is dropped.
            _pending = null;
            var mode = ErrorReportingSettings.Mode;
            if (mode == ErrorReportingMode.Off) return;
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null) return;
            // The throttle stamp is set only when a report is actually handled.
            _lastPrompt = DateTime.UtcNow;
            // Automatic mode posts without asking and ignores the result.
            if (mode == ErrorReportingMode.Automatic) { _ = await SendAsync(pending.Report); return; }
            await (Presenter?.Invoke(pending.Error, pending.Report, () => SendAsync(pending.Report)) ?? Task.CompletedTask);
        }
        catch { }
        finally { _showing = false; }
    }
}
