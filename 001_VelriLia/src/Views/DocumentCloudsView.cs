/*
 * Browses cloud storage at two levels: with no account it lists the connected accounts, otherwise
 * it lists one folder page at a time. Enter pushes the current location on _parents before moving
 * and BackAsync pops it; both end in LoadAsync, which cancels the previous listing through the
 * shared _operation source. First pages of folders are read from and written to DocumentCloudIndex
 * before the client is asked. DownloadAsync runs outside _operation, is guarded by _downloading
 * and is paused through _pause.
 */
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>The documents panel's cloud filter: connected storages, their folders and files.</summary>
public sealed class DocumentCloudsView : ContentView
{
    /// <summary>
    /// Holds the buttons of the level being shown. A fresh load clears it, and a load-more call
    /// only appends.
    /// </summary>
    private readonly VerticalStackLayout _rows = new() { Spacing = 4 };
    private readonly Label _location = DocumentUi.Text(L.Get("S0294"), 14, true);
    private readonly Label _status = DocumentUi.Text("", 12, false, true);
    private readonly Button _back;
    private readonly Border _download;
    private readonly ProgressBar _progress = new() { ProgressColor = ThemeService.Accent, IsVisible = false };
    /// <summary>The stack top is the folder to return to; Reverse gives the root-to-current path.</summary>
    private readonly Stack<(string Path, string Folder)> _parents = [];
    /// <summary>
    /// Null means the account list is shown; BackAsync then also resets _path and _folder.
    /// </summary>
    private DocumentCloudAccount? _account;
    private string _path = "";
    private string _folder = L.Get("S0612");
    /// <summary>
    /// The offset of the next page to request. It is 0 on a fresh load and becomes null when the
    /// page reports no NextOffset, after which no load-more button is added.
    /// </summary>
    private int? _offset;
    /// <summary>
    /// Lets SetActive ignore repeated calls with the same value.
    /// </summary>
    private bool _active;
    /// <summary>
    /// The token source of the running listing. LoadAsync cancels whatever is stored here before
    /// replacing it, and clears the field only while it still holds its own source.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set from the click that starts a download until the download ends. While it is set, the
    /// download button toggles pause instead of starting again.
    /// </summary>
    private bool _downloading;
    /// <summary>A running folder download waits while the user pauses it (the download button turns pause/play).</summary>
    private readonly CloudTransferPause _pause = new();

    public event Action<DocumentCloudAccount, DocumentCloudItem>? OpenRequested;
    public event Action? ConnectionsRequested;

    public DocumentCloudsView()
    {
        _back = DocumentUi.Button(L.Get("S1788"), () => BackAsync());
        // The same button either starts a download or, while one runs, flips the pause state.
        _download = DocumentUi.IconButton(ThinIcon.Download, L.Get("S1502"), () => { if (!_downloading) _ = DownloadAsync(); else TogglePause(); });
        var grid = new Grid { Padding = new Thickness(16, 8), RowSpacing = 8, RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        grid.Add(new VerticalStackLayout { Spacing = 8, Children = { new HorizontalStackLayout { Spacing = 8, Children = { _back, _download } }, _location } });
        grid.Add(new ScrollView { Content = _rows }, 0, 1);
        grid.Add(new VerticalStackLayout { Spacing = 8, Children = { _progress, _status, DocumentUi.Button(L.Get("S1176"), () => ConnectionsRequested?.Invoke()) } }, 0, 2);
        Content = grid;
    }

    /// <summary>Activating lists the current level again; deactivating cancels a running listing.</summary>
    public void SetActive(bool active)
    {
        // A repeated call with an unchanged value neither reloads the list nor cancels a running
        // listing.
        if (_active == active) return;
        _active = active;
        if (active) _ = LoadAsync();
        else _operation?.Cancel();
    }

    private void TogglePause()
    {
        // The pause state flips first, so the icon chosen next offers the opposite action: play
        // while paused, pause while running.
        if (_pause.IsPaused) _pause.Resume(); else _pause.Pause();
        ((ThinIconView)_download.Content).Icon = _pause.IsPaused ? ThinIcon.Play : ThinIcon.Pause;
    }

    private async Task BackAsync()
    {
        // An empty stack means the user is at an account's root, so Back leaves the account and
        // returns to the account list.
        if (_parents.TryPop(out var parent)) (_path, _folder) = parent;
        else { _account = null; _path = ""; _folder = L.Get("S0612"); }
        await LoadAsync();
    }

    private void Enter(DocumentCloudAccount account, string path, string folder)
    {
        // Coming from the account list nothing is pushed, so the bottom of the stack is this
        // account's root and never the list.
        if (_account is not null) _parents.Push((_path, _folder));
        _account = account;
        _path = path;
        _folder = folder;
        _ = LoadAsync();
    }

    private async Task LoadAsync(bool more = false)
    {
        // Cancelling first lets the older listing's catch see that _operation has moved on and
        // leave the status alone.
        _operation?.Cancel();
        // Each listing gives up after 90 seconds. The timeout arrives as
        // OperationCanceledException, just like a user cancel.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        _operation = cts;
        // Back and download are hidden on the account list, where there is no folder to leave or
        // copy.
        _back.IsVisible = _download.IsVisible = _account is not null;
        if (!more) { _rows.Clear(); _offset = 0; }
        _status.Text = L.Get("S0545");
        try
        {
            if (_account is null)
            {
                _location.Text = L.Get("S0294");
                var accounts = await DocumentCloudAccounts.ListAsync();
                // When the user is signed in, the hosted account is inserted at the top of the
                // list.
                if (CloudAccountService.Current.IsSignedIn) accounts.Insert(0, ElratraCloudClient.Account);
                // The account listing takes no token, so cancellation is only checked after it
                // returns and before any row is added.
                cts.Token.ThrowIfCancellationRequested();
                foreach (var account in accounts)
                    _rows.Add(DocumentUi.Button(DocumentCloudClient.ProviderName(account.Provider) + " · " + account.Label,
                        () => Enter(account, DocumentCloudClient.Root(account.Provider), L.Get("S0612"))));
                _status.Text = accounts.Count == 0 ? L.Get("S1166") : L.Get("S0304");
                return;
            }
            var account2 = _account;
            // Example: parents holding the root label and then "Docs", with the current folder
            // "Reports", give "Label / root label / Docs / Reports".
            _location.Text = account2.Label + " / " + string.Join(" / ", _parents.Reverse().Select(p => p.Folder).Append(_folder));
            // Only first pages go through the index. A miss, or any later page, asks the client,
            // and Put stores first pages only.
            var page = (_offset ?? 0) == 0 ? await DocumentCloudIndex.GetAsync(account2, _path) : null;
            if (page is null)
            {
                page = await DocumentCloudAccounts.Client.ListAsync(account2, _path, _offset ?? 0, cts.Token);
                if ((_offset ?? 0) == 0) await DocumentCloudIndex.PutAsync(account2, _path, page);
            }
            cts.Token.ThrowIfCancellationRequested();
            // Sorting descending on the bool puts folders first. OrderBy is stable, so the listed
            // order holds within folders and within files.
            foreach (var item in page.Items.OrderByDescending(i => i.IsFolder))
                _rows.Add(DocumentUi.Button((item.IsFolder ? "▸ " : "") + item.Name, () =>
                {
                    // The captured account2 keeps each row acting on the account it was listed
                    // from, even after _account changes.
                    if (item.IsFolder) Enter(account2, item.Path, item.Name);
                    else OpenRequested?.Invoke(account2, item);
                }));
            _offset = page.NextOffset;
            if (_offset is not null)
            {
                // The factory gets an empty action. The real handler removes this button before
                // loading the next page, so only one load-more row ends the list.
                var next = DocumentUi.Button(L.Get("S1205"), () => { });
                next.Clicked += async (_, _) => { _rows.Remove(next); await LoadAsync(true); };
                _rows.Add(next);
            }
            // The empty-folder text appears only when a first page is empty; an empty later page
            // just clears the status.
            _status.Text = page.Items.Count == 0 && !more ? L.Get("S0972") : "";
        }
        catch (OperationCanceledException) { if (_operation == cts) _status.Text = L.Get("S0453"); }
        catch (Exception exception)
        {
            // Only DocumentPreviewException messages reach the user; every other failure shows the
            // generic text and is logged.
            _status.Text = exception is DocumentPreviewException ? exception.Message : L.Get("S0786");
            await ErrorLogService.LogAsync(exception, "documents.cloud.list");
        }
        finally { if (_operation == cts) _operation = null; }
    }

    /// <summary>
    /// Copies the open folder with its sub-folders to a local folder the user picks. The job is kept
    /// until every file arrived, so starting the same folder again reopens that destination and
    /// skips finished files; while it runs the button pauses and resumes it.
    /// </summary>
    private async Task DownloadAsync()
    {
        if (_account is not { } account) return;
        // At an account's root (no parents) folder is null. That selects the whole-account scan
        // and "root" diagnostics, and the job is saved under the account label.
        var (path, folder) = (_path, _parents.Count == 0 ? null : _folder);
        // Taken before the first await, so a click while the folder is being chosen starts nothing more.
        _downloading = true;
        ILocalExportDirectory? target = null;
        try
        {
            // A stored job for the same account, provider and root path reopens its destination.
            // Without one, or if reopening yields null, the user picks a folder.
            var job = await CloudDownloadJobStore.LoadAsync();
            target = job is not null && job.AccountId == account.Id && job.Provider == account.Provider && job.RootPath == path
                ? await LocalFolderExport.OpenAsync(job.Destination, job.DestinationDisplayName) : null;
            target ??= await LocalFolderExport.PickAsync();
        }
        finally { if (target is null) _downloading = false; }
        // A cancelled pick ends here; the finally above has already cleared _downloading.
        if (target is null) return;
        ((ThinIconView)_download.Content).Icon = ThinIcon.Pause;
        // Records which phase a failure is reported under to the diagnostics.
        var stage = "scan";
        var session = await CloudDownloadDiagnostics.StartAsync(account.Provider, folder is null ? "root" : "folder", CancellationToken.None);
        _progress.Progress = 0;
        _progress.IsVisible = true;
        var progress = new Progress<CloudExportProgress>(p =>
        {
            // While scanning, the status shows the current name and the files found; while
            // downloading, it shows files and bytes done against totals.
            _status.Text = p.Stage == "scan" ? $"{p.Name} · {p.CompletedFiles}" : $"{p.CompletedFiles} / {p.TotalFiles} · {p.CompletedBytes} / {p.TotalBytes}";
            // Example: 250 of 1000 bytes gives 0.25. A zero total keeps the bar at 0 instead of
            // dividing by zero.
            _progress.Progress = p.TotalBytes > 0 ? (double)p.CompletedBytes / p.TotalBytes : 0;
        });
        try
        {
            // The job is saved before scanning, so an interrupted run can later find the same
            // destination.
            await CloudDownloadJobStore.SaveAsync(new(account.Id, account.Provider, path, folder ?? account.Label,
                target.PersistentLocation, target.DisplayName, DateTime.UtcNow), CancellationToken.None);
            var plan = folder is null ? await CloudFolderExporter.ScanAsync(account, progress, CancellationToken.None, _pause)
                : await CloudFolderExporter.ScanAsync(account, path, folder, progress, CancellationToken.None, _pause);
            stage = "download";
            var (downloaded, _, failed) = await CloudFolderExporter.ExportAsync(plan, target, progress, CancellationToken.None, session, _pause);
            // The job is kept while any file failed, so starting the folder again goes back to
            // this destination.
            if (failed == 0) await CloudDownloadJobStore.ClearAsync();
            _status.Text = failed == 0 ? $"{downloaded} / {plan.Files.Count}" : L.Get("S0902");
        }
        catch (OperationCanceledException) { _status.Text = L.Get("S0453"); }
        catch (Exception exception)
        {
            await CloudDownloadDiagnostics.FailureAsync(session, stage, exception);
            _status.Text = exception is DocumentPreviewException ? exception.Message : L.Get("S0902");
        }
        finally
        {
            // The cleanup resumes _pause, so the next download does not start out paused.
            await target.DisposeAsync();
            _downloading = false;
            _pause.Resume();
            ((ThinIconView)_download.Content).Icon = ThinIcon.Download;
            _progress.IsVisible = false;
        }
    }
}
