/*
 * A modal page where a signed-in user reviews pending device-login requests and approves or
 * rejects them. It loads the pending list when it appears, and a typed code can also be looked up
 * directly. Every action goes through RunAsync, which runs one operation at a time, disables the
 * page while it works and turns any failure into a generic status message. ReviewAsync shows the
 * request's details, asks to allow and then to reject, and reloads the list afterwards.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class DeviceApprovalPage : ContentPage
{
    private readonly Entry _code;
    private readonly VerticalStackLayout _body;
    private readonly VerticalStackLayout _requests;
    private readonly Label _status;
    /// <summary>
    /// Set while RunAsync is working, so taps made during an operation are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When true, OnAppearing skips its automatic reload.
    /// </summary>
    private bool _scanning;

    public DeviceApprovalPage()
    {
        _code = new Entry { MaxLength = 80, Placeholder = "ABCDE 23456", FontSize = 14, HeightRequest = 44, BackgroundColor = Colors.Transparent };
        _requests = new VerticalStackLayout { Spacing = 8 };
        _status = DocumentUi.Text();
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        _code.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        _body = new VerticalStackLayout
        {
            Padding = new Thickness(18, 16, 18, 24),
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Fill
        };
        var top = new Grid { ColumnSpacing = 6 }; top.ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) };
        top.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync()));
        top.Add(DocumentUi.PageTitle(L.Get("DeviceApproveTitle")), 1, 0); _body.Add(top);
        _body.Add(DocumentUi.Text(L.Get("DeviceApproveHint")));
        _body.Add(DocumentUi.Card(_code, new Thickness(12, 0)));
        // A null entry is looked up as an empty string, and ReviewAsync only runs if the lookup
        // returns without throwing.
        _body.Add(DocumentUi.Button(L.Get("DeviceFind"), async () => await RunAsync(async () =>
            await ReviewAsync(await DeviceLogin.LookupAsync(_code.Text ?? ""))), false));
        _body.Add(DocumentUi.Button(L.Get("AccessRefresh"), async () => await RunAsync(LoadAsync), false));
        _body.Add(_requests); _body.Add(_status); _status.IsVisible = false;
        // Hides the status label whenever its text is blank, so clearing the text after success
        // also hides the label.
        _status.PropertyChanged += (_, e) => { if (e.PropertyName == Label.TextProperty.PropertyName) _status.IsVisible = !string.IsNullOrWhiteSpace(_status.Text); };
        Content = new ScrollView { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_scanning) await RunAsync(LoadAsync);
    }

    private async Task RunAsync(Func<Task> work)
    {
        // A call made while busy returns at once and its work never runs.
        if (_busy) return;
        _busy = true; _body.IsEnabled = false;
        _status.Text = L.Get("S0435");
        // The status is cleared on success; any exception is swallowed and replaced by one
        // localized message, and finally re-enables the page either way.
        try { await work(); _status.Text = ""; }
        catch { _status.Text = L.Get("DeviceUnavailable"); }
        finally { _busy = false; _body.IsEnabled = true; }
    }

    private async Task LoadAsync()
    {
        DeviceLogin.Request[] requests = await DeviceLogin.PendingAsync();
        // Clearing first keeps repeated loads from stacking duplicate buttons.
        _requests.Clear();
        foreach (DeviceLogin.Request request in requests)
            _requests.Add(DocumentUi.Button(request.Device.Split(" / ")[0].Replace("WinUI", "Windows") + " · " + request.Code[..5] + " " + request.Code[5..],
                async () => await RunAsync(async () => await ReviewAsync(await DeviceLogin.LookupAsync(request.Code))), false));
        if (requests.Length == 0) _requests.Add(DocumentUi.Text(L.Get("DeviceNoRequests")));
    }

    private async Task ReviewAsync(DeviceLogin.Request request)
    {
        // Read before the dialogs, which may stay open a while, and passed unchanged to whichever
        // decision is sent.
        long background = AppLock.BackgroundVersion;
        // Confirming approves; cancelling leads to a second dialog that rejects, so cancelling
        // both leaves the request undecided.
        if (await AppDialogs.AlertAsync(this, L.Get("DeviceApproveTitle"), CloudAccountService.Current.Email + "\nVelriLia\n" + request.Device
            + "\nIP: " + request.Ip + "\n" + DateTimeOffset.FromUnixTimeSeconds(request.Created).ToLocalTime().ToString("g")
            + "\n\n" + request.Code[..5] + " " + request.Code[5..] + "\n\n" + L.Get("DeviceWarning"), L.Get("DeviceAllow"), L.Get("S0994")))
            await DeviceLogin.DecideAsync(request, true, background);
        else if (await AppDialogs.AlertAsync(this, L.Get("DeviceRejectTitle"), L.Get("DeviceRejectHint"), L.Get("DeviceReject"), L.Get("S0994")))
            await DeviceLogin.DecideAsync(request, false, background);
        // Reloads whether or not a decision was sent.
        await LoadAsync();
    }
}
