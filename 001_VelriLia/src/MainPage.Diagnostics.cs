/*
 * Fills the diagnostics labels and saves a file to a place the user picks.
 * LoadMailDiagnosticsAsync collects cache and queue counts, adds one line per account with its
 * latest sync time, joins them with newlines into a label, and shows the error log path with its
 * size when the log exists. SaveArchiveAsAsync opens a Windows save picker for .zip files, bound
 * to the app's first window, and copies the given file there.
 */
using VelriLia.Models;
using VelriLia.Services;
using Microsoft.Maui.Controls;
using Windows.Storage.Pickers;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    private async Task LoadMailDiagnosticsAsync()
    {
        var cacheStatistics = await _mailCacheService.GetCacheStatisticsAsync();
        var queueStatistics = await _operationQueue.GetStatisticsAsync();
        var diagnostics = new List<string>
        {
            L.F("S0630", string.Format(L.Culture, "{0:N0}", cacheStatistics.MessageCount), FormatDataSize(cacheStatistics.ApproximateBytes + cacheStatistics.AttachmentBytes)),
            L.F("S1029", string.Format(L.Culture, "{0:N0}", queueStatistics.PendingCount), string.Format(L.Culture, "{0:N0}", queueStatistics.FailedCount))
        };

        foreach (var provider in await _credentialService.GetAccountsAsync())
        {
            var accountEmail = await _credentialService.GetEmailAsync(provider);
            // Accounts with no stored email get no line.
            if (string.IsNullOrWhiteSpace(accountEmail))
            {
                continue;
            }

            var tickets = await _mailCacheService.GetLatestSyncUtcTicksAsync(accountEmail);
            // A tick count of zero or below means no sync is recorded, so fixed text is shown;
            // otherwise the ticks are read as UTC and shown in local time.
            var sync = tickets <= 0
                ? L.Get("S1731")
                : new DateTime(tickets, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            diagnostics.Add(L.F("S0114", accountEmail, sync));
        }

        MailDiagnosticsLabel.Text = string.Join(Environment.NewLine, diagnostics);
        ErrorLogPathLabel.Text = File.Exists(ErrorLogService.LogPath)
            ? L.F("S0100", ErrorLogService.LogPath, FormatDataSize(new FileInfo(ErrorLogService.LogPath).Length))
            : L.F("S0098", ErrorLogService.LogPath);
    }

    private static async Task<bool> SaveArchiveAsAsync(string path)
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = L.Get("S1803")
        };
        picker.FileTypeChoices.Add(L.Get("S1790"), new[] { ".zip" });

        // The picker needs a native window handle, so without one nothing is saved.
        if (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window window)
        {
            return false;
        }

        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var file = await picker.PickSaveFileAsync();
        // A null file means the picker was cancelled.
        if (file is null)
        {
            return false;
        }

        await using var source = File.OpenRead(path);
        await using var target = await file.OpenStreamForWriteAsync();
        // Truncating first keeps a longer existing file from leaving trailing bytes.
        target.SetLength(0);
        await source.CopyToAsync(target);
        await target.FlushAsync();
        await MailSecurity.MarkDownloadedAsync(file.Path);
        return true;
    }
}
