/*
 * Builds calendar-connection panes as a fixed grid: a back header, a progress row, a scrollable
 * Body and a Footer. Each async operation goes through Run, which allows one at a time, locks
 * input and reports status. Run drops results once the pane is hidden, its token is cancelled or
 * AppLock.BackgroundVersion changes. Activate calls OnActivated, or defers it while an operation
 * is running. ConnectedCalendarsPage uses this to list accounts, open child panes through PaneHost
 * and remove an account after confirmation.
 */
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public abstract class CalendarConnectionPage : ContentView
{
    protected readonly VerticalStackLayout Body = new() { Padding = new(16, 4, 16, 20), Spacing = 12 };
    protected readonly Label Status = DocumentUi.Text("", 13, small: true);
    protected readonly ContentView Footer = new();
    readonly ActivityIndicator _loading = new() { Color = ThemeService.Accent, WidthRequest = 20, HeightRequest = 20, IsVisible = false };
    /// <summary>
    /// Deactivate cancels this source and the next Activate replaces it, so a token captured by Run
    /// stays cancelled for that run.
    /// </summary>
    CancellationTokenSource _cancel = new();
    bool _visible;
    bool _busy;
    /// <summary>
    /// Set when Activate arrives during a run, so OnActivated runs from Run's finally block instead
    /// of alongside the running operation.
    /// </summary>
    bool _refreshAfterRun;

    internal CalendarConnectionHost PaneHost
    {
        get; set;
    }

    /// <summary>
    /// Throws rather than returning null when no host is attached, so dialog calls fail with a
    /// message.
    /// </summary>
    protected Page DialogOwner => PaneHost?.Owner ?? throw new InvalidOperationException(L.Get("S1333"));

    protected Task OpenChild(CalendarConnectionPage page)
    {
        PaneHost?.Push(page); return Task.CompletedTask;
    }

    protected Task ClosePane()
    {
        PaneHost?.Back(); return Task.CompletedTask;
    }

    protected CalendarConnectionPage(string title)
    {
        DocumentUi.Surface(this); var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnDefinitions = [new(40), new(GridLength.Star)], ColumnSpacing = 8 };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await ClosePane()));
        header.Add(DocumentUi.PageTitle(title), 1, 0);
        var progress = new Grid { ColumnDefinitions = [new(GridLength.Auto), new(GridLength.Star)], Padding = new(16, 0), ColumnSpacing = 8 };
        progress.Add(_loading); progress.Add(Status, 1, 0);
        // The progress row is shown only while the spinner is visible or Status holds non-blank
        // text; these handlers recompute that whenever either changes.
        Status.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Label.Text)) Refresh(); };
        _loading.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ActivityIndicator.IsVisible)) Refresh(); };
        void Refresh() { progress.IsVisible = _loading.IsVisible || !string.IsNullOrWhiteSpace(Status.Text); }
        Refresh();
        var page = new Grid { RowDefinitions = [new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto)] };
        page.Add(header); page.Add(progress, 0, 1); page.Add(new ScrollView { Content = Body }, 0, 2); page.Add(Footer, 0, 3); Content = page;
    }

    internal void Activate()
    {
        // A repeated Activate while already visible does nothing.
        if (_visible) return;
        _visible = true;
        // A cancelled source cannot be reset, so a fresh one is made; a run still in flight keeps
        // its old, cancelled token.
        if (_cancel.IsCancellationRequested)
        {
            _cancel.Dispose(); _cancel = new();
        }
        if (_busy)
        {
            _refreshAfterRun = true; return;
        }
        OnActivated();
    }

    protected virtual void OnActivated()
    {
    }

    internal void Deactivate()
    {
        _visible = false;
        _refreshAfterRun = false;
        _cancel.Cancel();
    }

    protected async Task Run(Func<CancellationToken, Func<bool>, Task> action, bool mutation = false)
    {
        if (_busy)
        {
            Status.Text = L.Get("S0400"); return;
        }
        if (!_visible)
        {
            Status.Text = L.Get("S1044"); return;
        }
        // Current fails if the pane was hidden, cancelled or the background version moved during
        // an await; for example, after Deactivate a finished action leaves Status untouched.
        var version = AppLock.BackgroundVersion;
        var token = _cancel.Token;
        bool Current() => _visible && !token.IsCancellationRequested && version == AppLock.BackgroundVersion;
        _busy = true;
        Body.IsEnabled = Footer.IsEnabled = false;
        Status.Text = L.Get("S1179");
        _loading.IsVisible = _loading.IsRunning = true;
        try
        {
            await action(token, Current); if (Current()) Status.Text = "";
        }
        catch (OperationCanceledException)
        {
            if (Current()) Status.Text = mutation ? L.Get("S0959") : L.Get("S1247");
        }
        catch (Exception error)
        {
            // Only InvalidOperationException and InvalidDataException messages reach the user;
            // other errors get generic text chosen by the mutation flag.
            await ErrorLogService.LogAsync(error, "calendar-connection-operation"); if (Current()) Status.Text = error is InvalidOperationException or InvalidDataException ? error.Message : mutation ? L.Get("S0958") : L.Get("S0807");
        }
        finally
        {
            _busy = false;
            Body.IsEnabled = Footer.IsEnabled = true;
            _loading.IsVisible = _loading.IsRunning = false;
            // Runs the refresh deferred by Activate, only if the pane is still visible.
            if (_visible && _refreshAfterRun)
            {
                _refreshAfterRun = false; OnActivated();
            }
        }
    }

    protected static Entry Field(string placeholder, string text = "", bool password = false) => new() { Placeholder = placeholder, Text = text, IsPassword = password, TextColor = Color.FromArgb(ThemeService.IsDark ? "#FFFFFF" : "#000000"), PlaceholderColor = ThemeService.Muted, BackgroundColor = Colors.Transparent, IsTextPredictionEnabled = false };
}

public sealed class ConnectedCalendarsPage : CalendarConnectionPage
{
    readonly bool _settings;

    public ConnectedCalendarsPage(bool settings = false) : base(L.Get("S0562"))
    {
        _settings = settings; Body.Padding = 0; Body.Spacing = 0;
        Footer.Content = ConnectionUi.AddButton(L.Get("S0390"), async () => await OpenChild(new CalendarConnectPage(null)));
    }

    protected override void OnActivated() => Refresh();

    Task Refresh() => Run(async (token, current) =>
    {
        // The list is fetched before Body is cleared, and a stale result is dropped so the old
        // rows stay.
        var accounts = await CalendarAccounts.ListAsync(); if (!current()) return;
        Body.Clear(); Body.Add(ConnectionUi.Divider());
        // Accounts whose provider is "yandex" get their own label and colour; every other provider
        // gets "M" and the second colour. The second callback opens CalendarConnectPage in
        // settings mode, otherwise RemoteCalendarPage.
        foreach (var account in accounts) Body.Add(ConnectionUi.AccountRow(account.Label, account.Login, account.Provider == "yandex" ? L.Get("S1695") : "M", account.Provider == "yandex" ? "#FC3F1D" : "#168DE2", async () => await OpenChild(new CalendarConnectPage(account)), async () => await OpenChild(_settings ? new CalendarConnectPage(account) : new RemoteCalendarPage(account)), () => Disconnect(account)));
    });

    async Task Disconnect(CalendarAccount account)
    {
        // removed is true only if the user confirmed and the pane was still current after removal.
        var removed = false; await Run(async (_, current) =>
        {
            if (await AppDialogs.AlertAsync(DialogOwner, L.Get("S0968"), L.Get("S1465"), L.Get("S0964"), L.Get("S0994")) && current()) { await CalendarAccounts.RemoveAsync(account.Id); removed = current(); }
        });
        // Refresh is awaited after Run returns, because Run rejects a call while _busy is still
        // set.
        if (removed) await Refresh();
    }
}
