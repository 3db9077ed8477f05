using VelriLia.Services;

namespace VelriLia.Views;

public sealed partial class DocumentCloudUploadPage
{
    /// <summary>
    /// Uploads every file into the open folder, one after another, without overwriting; the bar
    /// shows the bytes sent over all files. Cancel (or a profile switch, which makes _open throw)
    /// stops it; the page closes once all are uploaded.
    /// </summary>
    private async Task UploadAsync()
    {
        if (_busy || _account is not { } account || _path is not { } path) return;
        using var cts = new CancellationTokenSource();
        _operation = cts;
        Busy(true);
        _progress.Progress = 0;
        _progress.IsVisible = true;
        try
        {
            for (var i = 0; i < _files.Count; i++)
            {
                var file = _files[i];
                _status.Text = file.Name;
                await using var input = await _open(file, cts.Token);
                var done = i;
                var length = input.CanSeek ? input.Length : 0;
                var progress = new Progress<long>(sent =>
                    _progress.Progress = (done + (length > 0 ? Math.Min(1, (double)sent / length) : 0)) / _files.Count);
                await DocumentCloudAccounts.Client.UploadAsync(account, path, file.Name, input, false, progress, cts.Token);
            }
            _progress.Progress = 1;
            _status.Text = "";
            _ = Navigation.PopModalAsync();
        }
        catch (OperationCanceledException) { _status.Text = L.Get("S0453"); }
        catch (Exception exception)
        {
            await ErrorLogService.LogAsync(exception, "document-cloud-upload");
            _status.Text = exception is DocumentPreviewException or InvalidDataException or ArgumentException ? exception.Message : L.Get("S0902");
        }
        finally
        {
            _operation = null;
            _progress.IsVisible = false;
            Busy(false);
        }
    }
}
