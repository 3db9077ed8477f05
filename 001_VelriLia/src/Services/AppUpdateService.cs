using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Velopack;

namespace VelriLia.Services;

/// <summary>
/// Checks, downloads and installs releases from the signed feed through Velopack. One operation
/// runs at a time; Changed fires on every state change, from any thread.
/// </summary>
public sealed class AppUpdateService
{
    public static AppUpdateService Current { get; } = new();
    const string DismissedKey = "updates.startup-dismissed";
    readonly SignedUpdateSource _source = new();
    readonly UpdateManager _manager;
    UpdateInfo? _update;

    AppUpdateService() => _manager = new UpdateManager(_source);

    public event Action? Changed;
    public bool Installed => _manager.IsInstalled;
    public string Version => _manager.CurrentVersion?.ToString() ?? AppInfo.Current.VersionString;
    public string Status { get; private set; } = "";
    public string Notes => _update?.TargetFullRelease.NotesMarkdown ?? "";
    public bool Busy { get; private set; }
    public double Progress { get; private set; }
    public bool Available => _update is not null;
    public string AvailableVersion => _update?.TargetFullRelease.Version.ToString() ?? "";
    public bool Downloaded { get; private set; }
    /// <summary>The startup banner is offered once per available version.</summary>
    public bool StartupOffer => Available && Preferences.Default.Get(DismissedKey, "") != AvailableVersion;

    public void DismissStartupOffer()
    {
        if (Available) Preferences.Default.Set(DismissedKey, AvailableVersion);
        Changed?.Invoke();
    }

    /// <summary>Looks for a newer release; optionally downloads it and then installs it.</summary>
    public async Task CheckAsync(bool download, bool install)
    {
        var checkedFeed = await RunAsync(async () =>
        {
            if (!Installed) { SetStatus(L.Get("UpdateNotInstalled")); return; }
            SetStatus(L.Get("UpdateChecking"));
            _update = await _manager.CheckForUpdatesAsync();
            Downloaded = _update is not null && _manager.UpdatePendingRestart?.Version == _update.TargetFullRelease.Version;
            SetStatus(_update is null ? L.Get("UpdateNone") : L.F("UpdateAvailable", AvailableVersion));
        });
        if (!checkedFeed) return;
        if (download && Available && !Downloaded) await DownloadAsync(CancellationToken.None);
        if (install && Downloaded) await InstallAsync();
    }

    public Task DownloadAsync(CancellationToken token) => RunAsync(async () =>
    {
        if (_update is not { } update) return;
        Progress = 0;
        SetStatus(L.Get("UpdateDownloading"));
        await _manager.DownloadUpdatesAsync(update, percent => { Progress = percent / 100.0; Changed?.Invoke(); }, token);
        Downloaded = true;
        SetStatus(L.Get("UpdateDownloaded"));
    });

    /// <summary>The staged package is checked against the current signed feed and held open while
    /// Velopack applies it and restarts the app.</summary>
    public Task InstallAsync() => RunAsync(async () =>
    {
        if (!Downloaded || _update is not { } update) return;
        SetStatus(L.Get("UpdateInstalling"));
        await using var package = await _source.VerifyForInstallAsync(update.TargetFullRelease, Velopack.Locators.VelopackLocator.Current.PackagesDir!);
        _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    });

    async Task<bool> RunAsync(Func<Task> action)
    {
        lock (this) { if (Busy) return false; Busy = true; }
        Changed?.Invoke();
        try { await action(); return true; }
        catch (OperationCanceledException) { Progress = 0; SetStatus(L.Get("UpdateCancelled")); return false; }
        catch (Exception exception)
        {
            // A refused catalogue or package names its reason; anything else is a plain failure.
            SetStatus(exception is InvalidDataException ? exception.Message : L.Get("UpdateFailed"));
            await ErrorLogService.LogAsync(exception, "update");
            return false;
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    void SetStatus(string status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
