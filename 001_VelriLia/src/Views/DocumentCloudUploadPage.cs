/*
 * Lets the user pick a cloud account and then a folder in it as the upload target for one or more
 * recent documents, shown as a modal page. LoadAsync is the single loader: with no account
 * selected it lists accounts, otherwise it lists only the subfolders of _path one page at a time.
 * Folder taps push the current (path, folder) onto _parents, and BackAsync pops it, falling back
 * to the account list once the stack is empty. Every load runs under _busy with a 90-second token
 * in _operation, which the cancel button, the hardware back button and Disappearing all cancel.
 */
using System.Collections.Generic;
using System.IO;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed partial class DocumentCloudUploadPage : ContentPage
{
    private readonly IReadOnlyList<RecentDocument> _files;
    private readonly Func<RecentDocument, CancellationToken, Task<Stream>> _open;
    /// <summary>
    /// Completes when the page disappears; continuations run asynchronously so awaiters do not
    /// resume inside the Disappearing handler.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly VerticalStackLayout _rows = new() { Spacing = 4 };
    private readonly Label _location = DocumentUi.Text(L.Get("S0294"), 14, true);
    private readonly Label _status = DocumentUi.Text(L.Get("S0545"), 12, false, true);
    private readonly ProgressBar _progress = new() { ProgressColor = ThemeService.Accent, IsVisible = false };
    private readonly Button _upload;
    private readonly Button _back;
    private readonly Button _cancel;
    /// <summary>
    /// Ancestors of the current folder, innermost on top, restored by BackAsync.
    /// </summary>
    private readonly Stack<(string Path, string Folder)> _parents = [];
    private DocumentCloudAccount? _account;
    private string? _path = "";
    private string _folder = L.Get("S0612");
    /// <summary>
    /// Offset of the next page to request; null means the last listing had no further page.
    /// </summary>
    private int? _offset;
    private bool _busy;
    private CancellationTokenSource? _operation;

    public Task Closed => _closed.Task;

    public DocumentCloudUploadPage(IReadOnlyList<RecentDocument> files, Func<RecentDocument, CancellationToken, Task<Stream>> open)
    {
        _files = files;
        _open = open;
        DocumentUi.Surface(this);
        var grid = new Grid
        {
            Padding = 16,
            RowSpacing = 12,
            RowDefinitions =
            [
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            ]
        };
        grid.Add(DocumentUi.PageTitle(L.Get("S1419")));
        grid.Add(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                DocumentUi.Text(files.Count == 1 ? files[0].Name : L.F("S0307", files.Count), 13, false, true),
                (_back = DocumentUi.Button(L.Get("S1788"), () => BackAsync())),
                _location
            }
        }, 0, 1);
        grid.Add(new ScrollView { Content = _rows }, 0, 2);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 8,
            Children = { _progress, _status }
        }, 0, 3);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 8,
            Children = { (_upload = DocumentUi.Button(L.Get("S0444"), () => UploadAsync(), true)), (_cancel = DocumentUi.Button(L.Get("S0463"), () => { if (_busy) { _operation?.Cancel(); } else { _ = Navigation.PopModalAsync(); } })) }
        }, 0, 4);
        Content = grid;
        // Loads only on the first appearance, so returning to this page keeps the browsing
        // position.
        Appearing += async (_, _) => { if (_account is null && _rows.Count == 0) await LoadAsync(); };
        Disappearing += (_, _) => { _operation?.Cancel(); _closed.TrySetResult(); };
    }

    protected override bool OnBackButtonPressed()
    {
        // While loading, back cancels the load instead of leaving the page.
        if (_busy)
        {
            _operation?.Cancel();
            return true;
        }
        if (_account is not null)
        {
            _ = BackAsync();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private void Busy(bool value)
    {
        _busy = value;
        // The upload button needs both idle state and a chosen account, and back is shown only
        // inside an account.
        _rows.IsEnabled = _back.IsEnabled = !value;
        _upload.IsEnabled = !value && _account is not null;
        _back.IsVisible = _account is not null;
        _cancel.Text = value ? L.Get("S0994") : L.Get("S0463");
    }

    private async Task BackAsync()
    {
        if (_busy) return;
        // With no parent left, going back leaves the account and shows the account list again.
        if (_parents.TryPop(out var parent))
        {
            _path = parent.Path;
            _folder = parent.Folder;
        }
        else
        {
            _account = null;
            _path = "";
            _folder = L.Get("S0612");
        }
        await LoadAsync();
    }

    private async Task LoadAsync(bool more = false)
    {
        // Only one load at a time; taps during a load are ignored.
        if (_busy) return;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        _operation = cts;
        Busy(true);
        _upload.IsVisible = false;
        // A fresh listing clears rows and restarts at offset 0, while a "more" load appends to the
        // existing rows.
        if (!more)
        {
            _rows.Clear();
            _offset = 0;
        }
        try
        {
            if (_account is null)
            {
                _location.Text = L.Get("S0294");
                var accounts = await DocumentCloudAccounts.ListAsync();
                // The signed-in account is put first; this needs ListAsync to return a mutable
                // list.
                if (CloudAccountService.Current.IsSignedIn) accounts.Insert(0, ElratraCloudClient.Account);
                foreach (var account in accounts)
                    _rows.Add(DocumentUi.Button(DocumentCloudClient.ProviderName(account.Provider) + " · " + account.Label, () =>
                    {
                        _account = account;
                        _path = DocumentCloudClient.Root(account.Provider);
                        _ = LoadAsync();
                    }));
                _status.Text = accounts.Count == 0 ? L.Get("S1166") : L.Get("S0304");
                return;
            }
            // Stack enumerates top-first, so Reverse gives root-first order: parents A then B with
            // current C show as "Label / A / B / C".
            _location.Text = _account.Label + " / " + string.Join(" / ", _parents.Reverse().Select(p => p.Folder).Append(_folder));
            var page = await DocumentCloudAccounts.Client.ListAsync(_account, _path, _offset ?? 0, cts.Token, false);
            // Drops a result that arrived after cancellation instead of showing stale rows.
            cts.Token.ThrowIfCancellationRequested();
            // Only folders are listed, since the choice is a target folder.
            foreach (var item in page.Items.Where(item => item.IsFolder))
                _rows.Add(DocumentUi.Button("▸ " + item.Name, () =>
                {
                    _parents.Push((_path, _folder));
                    _path = item.Path;
                    _folder = item.Name;
                    _ = LoadAsync();
                }));
            _offset = page.NextOffset;
            if (_offset is not null)
            {
                var next = DocumentUi.Button(L.Get("S1205"), () => { });
                // The button removes itself before appending the next page, so exactly one "more"
                // row stays at the end.
                next.Clicked += async (_, _) => { _rows.Remove(next); await LoadAsync(true); };
                _rows.Add(next);
            }
            _status.Text = L.Get("S0161");
            // Upload stays hidden until a folder listing succeeds.
            _upload.IsVisible = true;
        }
        catch (OperationCanceledException) { _status.Text = L.Get("S0453"); }
        catch (Exception exception) { _status.Text = exception is DocumentPreviewException ? exception.Message : L.Get("S0786"); }
        finally { _operation = null; Busy(false); }
    }
}
