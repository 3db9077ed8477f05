using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>The documents panel's cloud filter: connected storages, their folders and files.</summary>
public sealed class DocumentCloudsView : ContentView
{
    private readonly VerticalStackLayout _rows = new() { Spacing = 4 };
    private readonly Label _location = DocumentUi.Text(L.Get("S0294"), 14, true);
    private readonly Label _status = DocumentUi.Text("", 12, false, true);
    private readonly Button _back;
    /// <summary>The stack top is the folder to return to; Reverse gives the root-to-current path.</summary>
    private readonly Stack<(string Path, string Folder)> _parents = [];
    private DocumentCloudAccount? _account;
    private string _path = "";
    private string _folder = L.Get("S0612");
    private int? _offset;
    private bool _active;
    private CancellationTokenSource? _operation;

    public event Action<DocumentCloudAccount, DocumentCloudItem>? OpenRequested;
    public event Action? ConnectionsRequested;

    public DocumentCloudsView()
    {
        _back = DocumentUi.Button(L.Get("S1788"), () => BackAsync());
        var grid = new Grid { Padding = new Thickness(16, 8), RowSpacing = 8, RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        grid.Add(new VerticalStackLayout { Spacing = 8, Children = { _back, _location } });
        grid.Add(new ScrollView { Content = _rows }, 0, 1);
        grid.Add(new VerticalStackLayout { Spacing = 8, Children = { _status, DocumentUi.Button(L.Get("S1176"), () => ConnectionsRequested?.Invoke()) } }, 0, 2);
        Content = grid;
    }

    /// <summary>Activating lists the current level again; deactivating cancels a running listing.</summary>
    public void SetActive(bool active)
    {
        if (_active == active) return;
        _active = active;
        if (active) _ = LoadAsync();
        else _operation?.Cancel();
    }

    private async Task BackAsync()
    {
        if (_parents.TryPop(out var parent)) (_path, _folder) = parent;
        else { _account = null; _path = ""; _folder = L.Get("S0612"); }
        await LoadAsync();
    }

    private void Enter(DocumentCloudAccount account, string path, string folder)
    {
        if (_account is not null) _parents.Push((_path, _folder));
        _account = account;
        _path = path;
        _folder = folder;
        _ = LoadAsync();
    }

    private async Task LoadAsync(bool more = false)
    {
        _operation?.Cancel();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        _operation = cts;
        _back.IsVisible = _account is not null;
        if (!more) { _rows.Clear(); _offset = 0; }
        _status.Text = L.Get("S0545");
        try
        {
            if (_account is null)
            {
                _location.Text = L.Get("S0294");
                var accounts = await DocumentCloudAccounts.ListAsync();
                if (CloudAccountService.Current.IsSignedIn) accounts.Insert(0, ElratraCloudClient.Account);
                cts.Token.ThrowIfCancellationRequested();
                foreach (var account in accounts)
                    _rows.Add(DocumentUi.Button(DocumentCloudClient.ProviderName(account.Provider) + " · " + account.Label,
                        () => Enter(account, DocumentCloudClient.Root(account.Provider), account.Label)));
                _status.Text = accounts.Count == 0 ? L.Get("S1166") : L.Get("S0304");
                return;
            }
            var account2 = _account;
            _location.Text = account2.Label + " / " + string.Join(" / ", _parents.Reverse().Select(p => p.Folder).Append(_folder));
            var page = (_offset ?? 0) == 0 ? await DocumentCloudIndex.GetAsync(account2, _path) : null;
            if (page is null)
            {
                page = await DocumentCloudAccounts.Client.ListAsync(account2, _path, _offset ?? 0, cts.Token);
                if ((_offset ?? 0) == 0) await DocumentCloudIndex.PutAsync(account2, _path, page);
            }
            cts.Token.ThrowIfCancellationRequested();
            foreach (var item in page.Items.OrderByDescending(i => i.IsFolder))
                _rows.Add(DocumentUi.Button((item.IsFolder ? "▸ " : "") + item.Name, () =>
                {
                    if (item.IsFolder) Enter(account2, item.Path, item.Name);
                    else OpenRequested?.Invoke(account2, item);
                }));
            _offset = page.NextOffset;
            if (_offset is not null)
            {
                var next = DocumentUi.Button(L.Get("S1205"), () => { });
                next.Clicked += async (_, _) => { _rows.Remove(next); await LoadAsync(true); };
                _rows.Add(next);
            }
            _status.Text = page.Items.Count == 0 && !more ? L.Get("S0972") : "";
        }
        catch (OperationCanceledException) { if (_operation == cts) _status.Text = L.Get("S0453"); }
        catch (Exception exception)
        {
            _status.Text = exception is DocumentPreviewException ? exception.Message : L.Get("S0786");
            await ErrorLogService.LogAsync(exception, "documents.cloud.list");
        }
        finally { if (_operation == cts) _operation = null; }
    }
}
