/*
 * Builds a page where the user picks one of five storage providers from tappable cards and enters
 * the matching credentials: cards 0 and 1 use their own small forms, and cards 2 to 4 (SFTP, FTP,
 * S3) share one remote form. Tapping a card calls UpdateProvider, which resets the fields and
 * shows only the panel for that card. The connect button runs ConnectAsync, which hands remote
 * cards to ConnectRemoteAsync. Both paths check the account by listing its root through
 * DocumentCloudAccounts.Client, save it only if that listing succeeds, then set Connected and pop
 * the page. A busy flag blocks card switching while a connect runs, and one cancellation source
 * lets either back action abort a pending check.
 */
using System.Net.Mail;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;
namespace VelriLia.Views;
/// <summary>Connects a cloud drive or remote storage account and saves it.</summary>
public sealed class DocumentCloudConnectPage : ContentPage
{
    /// <summary>
    /// One border per entry in the cards array built in the constructor; the array length must
    /// match that array, because UpdateProvider and ConnectAsync loop over every slot.
    /// </summary>
    private readonly Border[] _providerCards = new Border[5];
    /// <summary>
    /// Index of the selected card. It picks the visible panel and the connect path: 0 and 1 go
    /// through ConnectAsync itself, and 2 and above go to ConnectRemoteAsync.
    /// </summary>
    private int _providerIndex;
    /// <summary>
    /// Inputs for cards 0 and 1: login and password feed the email/password path, and _code carries
    /// the text passed to the OAuth completion call.
    /// </summary>
    private readonly Entry _login = new() { Placeholder = L.Get("S0122"), Keyboard = Keyboard.Email }, _password = new()
        {
            Placeholder = L.Get("S1070"), IsPassword = true
        }, _code = new() { Placeholder = L.Get("S0595"), IsTextPredictionEnabled = false };
    private readonly Label _hint = DocumentUi.Text("", 13), _status = DocumentUi.Text("", 12);
    private readonly VerticalStackLayout _mail = new() { Spacing = 8 }, _yandex = new() { Spacing = 8 };
    private readonly Button _connect, _authorize;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// _oauth holds the authorization started by AuthorizeAsync; ConnectAsync refuses card 0 while
    /// it is null. _busy is true for the whole of ConnectAsync and blocks card taps and the TLS
    /// label toggle.
    /// </summary>
    private YandexOAuthService? _oauth; private bool _busy;
    private readonly VerticalStackLayout _remote = new() { Spacing = 10 };
    private readonly Entry _remoteLabel = Input("RemoteLabel"), _host = Input("RemoteHost"), _port = Input("RemotePort"), _rootPath = Input("RemoteRoot"),
        _remoteLogin = Input("RemoteLogin"), _remoteSecret = Input("RemotePassword", true), _bucket = Input("RemoteBucket"), _region = Input("RemoteRegion"),
        _sessionToken = Input("RemoteSession", true);
    private readonly CheckBox _tls = new() { IsChecked = true, WidthRequest = 24, MinimumWidthRequest = 0, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
    private readonly VerticalStackLayout _ftpOptions = new() { Spacing = 4 };
    private readonly VerticalStackLayout _s3Options = new() { Spacing = 10 };
    private Border? _portField;
    private readonly Label _ftpWarning = DocumentUi.Text(L.Get("RemoteFtpWarning"), 12);

    /// <summary>
    /// Set to true only after a successful save, just before the page pops itself.
    /// </summary>
    public bool Connected { get; private set; }

    public DocumentCloudConnectPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        DocumentUi.Surface(this);
        var root = new VerticalStackLayout { Padding = 16, Spacing = 12 };
        // Top bar: back on the left, title beside it. Going back cancels any pending connection.
        var header = new Grid
        {
            ColumnDefinitions = [new(new GridLength(40)), new(GridLength.Star)], ColumnSpacing = 8
        };
        // The back icon cancels the shared token first, so a probe still running cannot go on to
        // save the account after the page is gone.
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), () => { _cancel.Cancel(); Navigation.PopAsync(); }));
        header.Add(DocumentUi.PageTitle(L.Get("S0391")), 1);
        root.Add(header);
        var providers = new Grid
        {
            ColumnDefinitions = [new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star)],
            RowDefinitions = [new(GridLength.Auto), new(GridLength.Auto)], ColumnSpacing = 8, RowSpacing = 8
        };
        (string Name, string Mark, string Color)[] cards = [(L.Get("S1703"), L.Get("S1695"), "#FC3F1D"), (L.Get("S0899"), "M", "#168DE2"),
            ("SFTP", "SFTP", "#278A72"), ("FTP / FTPS", "FTP", "#6171AA"), ("S3", "S3", "#A66B26")];
        for (var index = 0; index < cards.Length; index++)
        {
            var i = index;
            var (name, mark, color) = cards[index];
            var tile = new Border
            {
                WidthRequest = 38, HeightRequest = 38, BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(color), StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 }, HorizontalOptions = LayoutOptions.Center,
                Content = new Label { Text = mark, FontSize = index < 2 ? 17 : 11, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
            };
            var label = DocumentUi.Text(name, 12, true, false); label.HorizontalOptions = LayoutOptions.Center;
            var content = new VerticalStackLayout { Spacing = 5 };
            content.Add(tile); content.Add(label);
            _providerCards[index] = new Border
            {
                Padding = 8, Content = content,
                StrokeThickness = 2, StrokeShape = new RoundRectangle { CornerRadius = 10 }
            };
            _providerCards[index].SetAppThemeColor(VisualElement.BackgroundColorProperty,
                Microsoft.Maui.Graphics.Color.FromArgb("#E2F3FC"), Microsoft.Maui.Graphics.Color.FromArgb("#243440"));
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => { if (!_busy && _providerIndex != i) { _providerIndex = i; UpdateProvider(); } };
            _providerCards[index].GestureRecognizers.Add(tap);
            ClickableHover.SetIsEnabled(_providerCards[index], true);
            SemanticProperties.SetDescription(_providerCards[index], name);
            // Lays the cards out on a six-column grid: cards 0 and 1 sit on row 0 at columns 0 and
            // 3 and span three columns each; cards 2, 3 and 4 sit on row 1 at columns 0, 2 and 4
            // and span two each.
            providers.Add(_providerCards[index], index < 2 ? index * 3 : (index - 2) * 2, index >= 2 ? 1 : 0);
            Grid.SetColumnSpan(_providerCards[index], index < 2 ? 3 : 2);
        }
        root.Add(providers);
        root.Add(_hint);
        _authorize = new Button { Text = L.Get("S0250"), FontSize = 14, HeightRequest = 46, Padding = new Thickness(12, 0), CornerRadius = 9, HorizontalOptions = LayoutOptions.Fill, BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FC3F1D"), TextColor = Colors.White };
        SemanticProperties.SetDescription(_authorize, L.Get("S0250"));
        ToolTipProperties.SetText(_authorize, L.Get("S0250"));
        _authorize.Clicked += (_, _) => AuthorizeAsync();
        _yandex.Add(_authorize);
        _yandex.Add(DocumentUi.Card(_code, new Thickness(10, 0)));
        _mail.Add(DocumentUi.Card(_login, new Thickness(10, 0)));
        _mail.Add(DocumentUi.Card(_password, new Thickness(10, 0)));
        _mail.Add(DocumentUi.Button(L.Get("S0556"), () => Browser.Default.OpenAsync("https://help.mail.ru/cloud/desktop/webdav/", BrowserLaunchMode.SystemPreferred)));
        root.Add(_yandex); root.Add(_mail);
        BuildRemoteForm();
        root.Add(_remote);
        _connect = DocumentUi.Button(L.Get("S1170"), ConnectAsync, true);
        root.Add(_connect); root.Add(_status);
        root.Add(DocumentUi.Text(L.Get("S0417"), 12));
        Content = new ScrollView { Content = root };
        // Only these three entries are styled here; the remote entries get the same styling
        // through Field.
        foreach (var entry in new[] { _login, _password, _code })
        {
            entry.BackgroundColor = Colors.Transparent;
            entry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
            entry.SetAppThemeColor(Entry.PlaceholderColorProperty, Microsoft.Maui.Graphics.Color.FromArgb("#405F87"), Microsoft.Maui.Graphics.Color.FromArgb("#B8CEE0"));
        }
        // Applies the initial selection (card 0) so that exactly one panel is visible when the
        // page first shows.
        UpdateProvider();
    }
    private void UpdateProvider()
    {
        // Dropping _oauth means a switch of card discards any half-finished authorization, so card
        // 0 needs AuthorizeAsync again before it can connect.
        _oauth = null;
        _code.Text = _password.Text = ""; _status.Text = "";
        for (var i = 0; i < _providerCards.Length; i++)
        {
            _providerCards[i].Stroke = new SolidColorBrush(i == _providerIndex ? ThemeService.Accent : Colors.Transparent);
            SemanticProperties.SetHint(_providerCards[i], i == _providerIndex ? L.Get("S0306") : L.Get("S0314"));
        }
        _yandex.IsVisible = _providerIndex == 0; _mail.IsVisible = _providerIndex == 1;
        UpdateRemoteForm();
        _hint.Text = _yandex.IsVisible ? L.Get("S1337") : _providerIndex == 1 ? L.Get("S1608") : L.Get("RemoteHint");
    }
    private async Task AuthorizeAsync()
    {
        // Each press starts a fresh authorization and clears the code field, so a code from an
        // earlier attempt is not sent with the new one. Any failure, including a failure to open
        // the browser, only sets the status text.
        try { _oauth = new YandexOAuthService(true, false); _code.Text = ""; await Browser.Default.OpenAsync(_oauth.AuthorizationUri, BrowserLaunchMode.SystemPreferred); }
        catch { _status.Text = L.Get("S0754"); }
    }
    private async Task ConnectAsync()
    {
        // Guards against a second connect while one is running. Early returns inside the try still
        // reach the finally block, which re-enables the buttons and cards.
        if (_busy) return;
        _busy = true; _authorize.IsEnabled = _connect.IsEnabled = false;
        foreach (var card in _providerCards) card.IsEnabled = false;
        _status.Text = L.Get("S1304");
        try
        {
            if (_providerIndex >= 2) { await ConnectRemoteAsync(); return; }
            string provider, login, secret;
            if (_providerIndex == 0)
            {
                if (_oauth is null) { _status.Text = L.Get("S1444"); return; }
                var token = await _oauth.CompleteAsync(_code.Text ?? "", _cancel.Token);
                login = token.Email; secret = token.Password; provider = "yandex";
            }
            else
            {
                // The login is trimmed and lower-cased before it is checked. TryCreate plus the
                // equality test rejects input that parses as an address but is not the bare
                // address, for example a display-name form whose Address part differs. An empty
                // password is rejected too.
                login = (_login.Text ?? "").Trim().ToLowerInvariant(); secret = _password.Text ?? ""; provider = "mail";
                if (!MailAddress.TryCreate(login, out var address) || address.Address != login || secret.Length == 0)
                { _status.Text = L.Get("S0189"); return; }
            }
            // Looks up a stored account with the same provider and the same login, ignoring case,
            // so that reconnecting reuses its Id instead of creating a new one.
            var existing = (await DocumentCloudAccounts.ListAsync())
                .FirstOrDefault(x => x.Provider == provider && x.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
            var account = new DocumentCloudAccount(existing?.Id ?? Guid.NewGuid().ToString("N"), provider, login, login, secret);
            // Lists the provider root once only to prove the credentials work; the result is
            // discarded, and any exception skips the save below.
            _ = await DocumentCloudAccounts.Client.ListAsync(account, DocumentCloudClient.Root(provider), 0, _cancel.Token);
            // A cancellation that arrives after the listing finishes still stops the save.
            _cancel.Token.ThrowIfCancellationRequested();
            await DocumentCloudAccounts.SaveAsync(account);
            _password.Text = _code.Text = "";
            Connected = true; await Navigation.PopAsync();
        }
        catch (OperationCanceledException) { _status.Text = L.Get("S1152"); }
        catch (DocumentPreviewException ex) { _status.Text = ex.Message; }
        catch (FormatException) { _status.Text = _providerIndex >= 2 ? L.Get("RemoteInvalid") : L.Get("S1289"); }
        catch { _status.Text = L.Get("S0779"); }
        finally
        {
            _busy = false; _authorize.IsEnabled = _connect.IsEnabled = true;
            foreach (var card in _providerCards) card.IsEnabled = true;
        }
    }
    /// <summary>
    /// The hardware back button cancels the shared token like the header back icon does, then keeps
    /// the default navigation.
    /// </summary>
    protected override bool OnBackButtonPressed() { _cancel.Cancel(); return base.OnBackButtonPressed(); }

    /// <summary>
    /// Secret fields allow 4096 characters and the others 512.
    /// </summary>
    private static Entry Input(string key, bool secret = false) => new()
    {
        Placeholder = L.Get(key), IsPassword = secret, IsTextPredictionEnabled = false,
        IsSpellCheckEnabled = false, MaxLength = secret ? 4096 : 512
    };
    /// <summary>
    /// With a label key, the localized caption is stacked above the entry inside the card; without
    /// one, the entry alone fills the card. The accessibility description is copied from the
    /// placeholder at this point, so later placeholder changes need it set again.
    /// </summary>
    private static Border Field(Entry input, string? label = null)
    {
        input.BackgroundColor = Colors.Transparent;
        input.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        input.SetAppThemeColor(Entry.PlaceholderColorProperty, Microsoft.Maui.Graphics.Color.FromArgb("#405F87"), Microsoft.Maui.Graphics.Color.FromArgb("#B8CEE0"));
        SemanticProperties.SetDescription(input, input.Placeholder);
        if (label is null) return DocumentUi.Card(input, new Thickness(12, 0));
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Add(DocumentUi.Text(L.Get(label), 11));
        stack.Add(input);
        return DocumentUi.Card(stack, new Thickness(12, 6, 12, 0));
    }
    /// <summary>Assembles the SFTP/FTP/S3 fields.</summary>
    private void BuildRemoteForm()
    {
        _port.Keyboard = Keyboard.Numeric;
        _remote.Add(Field(_remoteLabel));
        _remote.Add(Field(_host));
        // The port card is kept in a field so that UpdateRemoteForm can hide it for S3.
        _portField = Field(_port, "RemotePort");
        _remote.Add(_portField);
        _remote.Add(Field(_rootPath, "RemoteRoot"));
        _remote.Add(Field(_remoteLogin));
        _remote.Add(Field(_remoteSecret));
        _s3Options.Add(Field(_bucket));
        _s3Options.Add(Field(_region, "RemoteRegion"));
        _s3Options.Add(Field(_sessionToken));
        _remote.Add(_s3Options);
        var tlsRow = new Grid { ColumnDefinitions = [new(new GridLength(24)), new(GridLength.Star)], ColumnSpacing = 4, MinimumHeightRequest = 44 };
        tlsRow.Add(_tls);
        var tlsLabel = DocumentUi.Text(L.Get("RemoteTls"), 13, false, false);
        tlsLabel.VerticalOptions = LayoutOptions.Center;
        var tlsTap = new TapGestureRecognizer();
        // Tapping the caption toggles the checkbox as well, but only while no connect is running.
        tlsTap.Tapped += (_, _) => { if (!_busy) _tls.IsChecked = !_tls.IsChecked; };
        tlsLabel.GestureRecognizers.Add(tlsTap);
        tlsRow.Add(tlsLabel, 1);
        // Unchecking TLS shows the plain-FTP warning, and checking it hides the warning again.
        _tls.CheckedChanged += (_, _) => _ftpWarning.IsVisible = !_tls.IsChecked;
        _ftpOptions.Add(tlsRow);
        _ftpOptions.Add(_ftpWarning);
        _remote.Add(_ftpOptions);
    }
    private void UpdateRemoteForm()
    {
        // Cards 0/1 are the cloud accounts; 2=SFTP, 3=FTP, 4=S3 use this form.
        _remote.IsVisible = _providerIndex >= 2;
        _s3Options.IsVisible = _providerIndex == 4;
        _ftpOptions.IsVisible = _providerIndex == 3;
        _portField!.IsVisible = _providerIndex is 2 or 3;
        // Every card switch clears the remote inputs and restores defaults: root "/", region
        // "us-east-1", port 22 for SFTP and 21 otherwise. An S3 selection also gets 21, but its
        // port field is hidden and ConnectRemoteAsync ignores it.
        _remoteSecret.Text = _sessionToken.Text = "";
        _host.Text = _remoteLogin.Text = _bucket.Text = _remoteLabel.Text = "";
        _rootPath.Text = "/"; _region.Text = "us-east-1";
        _port.Text = _providerIndex == 2 ? "22" : "21";
        _tls.IsChecked = true; _ftpWarning.IsVisible = false;
        _host.Placeholder = L.Get(_providerIndex == 4 ? "RemoteEndpoint" : "RemoteHost");
        _remoteLogin.Placeholder = L.Get(_providerIndex == 4 ? "RemoteAccessKey" : "RemoteLogin");
        _remoteSecret.Placeholder = L.Get(_providerIndex == 4 ? "RemoteSecretKey" : "RemotePassword");
        // The description is refreshed because Field copied the old placeholder when the form was
        // built.
        foreach (var entry in new[] { _host, _remoteLogin, _remoteSecret })
            SemanticProperties.SetDescription(entry, entry.Placeholder);
    }
    private async Task ConnectRemoteAsync()
    {
        var provider = _providerIndex switch { 2 => "sftp", 3 => "ftp", _ => "s3" };
        // S3 always uses 0. For SFTP and FTP, text that does not parse as an integer becomes -1;
        // for example "abc" gives -1 and "2222" gives 2222. The value is passed to Validate below.
        var port = provider == "s3" ? 0 : int.TryParse(_port.Text, out var value) ? value : -1;
        var connection = new DocumentRemoteConnection((_host.Text ?? "").Trim(), port,
            string.IsNullOrWhiteSpace(_rootPath.Text) ? "/" : _rootPath.Text.Trim(), _tls.IsChecked, "",
            (_bucket.Text ?? "").Trim(), (_region.Text ?? "").Trim(), _sessionToken.Text ?? "");
        var account = new DocumentCloudAccount(Guid.NewGuid().ToString("N"), provider,
            string.IsNullOrWhiteSpace(_remoteLabel.Text) ? connection.Host : _remoteLabel.Text.Trim(),
            (_remoteLogin.Text ?? "").Trim(), _remoteSecret.Text ?? "", connection);
        // Validation runs outside the inner try, so whatever it throws goes straight to the
        // handlers in ConnectAsync; a FormatException there shows the remote-invalid message.
        RemoteStoragePolicy.Validate(account);
        var accounts = await DocumentCloudAccounts.ListAsync();
        var existing = accounts.FirstOrDefault(x => RemoteStoragePolicy.SameAccount(x, account));
        // An account matched by SameAccount keeps its Id and the host key stored with it, so an
        // SFTP server that is already trusted is not asked about again.
        if (existing is not null) account = account with { Id = existing.Id, Connection = connection with { HostKey = existing.Connection!.HostKey } };
        // Trust is bound to exactly host and port: a key pinned for port 22 must not approve same-host attacker port 50022
        if (provider == "sftp" && accounts.FirstOrDefault(x =>
            x.Provider == provider && x.Connection is { } pinned && pinned.Host.Equals(connection.Host, StringComparison.OrdinalIgnoreCase)
            && pinned.Port == connection.Port && pinned.HostKey.Length > 0) is { } trusted)
            account = account with { Connection = connection with { HostKey = trusted.Connection!.HostKey } };
        // The inputs are locked during the dialogs and probes below; the finally block unlocks
        // them on every exit.
        _remote.IsEnabled = false;
        try
        {
            // A plain FTP connection without TLS goes ahead only if the user confirms the warning
            // dialog; declining shows the cancelled status and returns without probing.
            if (provider == "ftp" && !connection.UseTls && !await AppDialogs.AlertAsync(this, L.Get("RemoteFtpTitle"),
                L.Get("RemoteFtpWarning"), L.Get("S1170"), L.Get("S0994"))) { _status.Text = L.Get("S1152"); return; }
            async Task ProbeAsync()
            {
                // Each probe is limited to 45 seconds and still follows the page token. Either
                // kind of cancellation ends in the OperationCanceledException handler below, which
                // shows the timeout message.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                _ = await DocumentCloudAccounts.Client.ListAsync(account, "/", 0, timeout.Token);
            }
            try { await ProbeAsync(); }
            catch (RemoteHostKeyException key)
            {
                // A key that differs from the pinned one ends the attempt with no prompt. An
                // unknown key is shown to the user as host:port plus its fingerprint, and the
                // attempt continues only if they choose to trust it.
                if (key.Changed) { _status.Text = L.Get("RemoteKeyChanged"); return; }
                if (!await AppDialogs.AlertAsync(this, L.Get("RemoteKeyTitle"), L.Get("RemoteKeyPrompt") + "\n\n" + connection.Host + ":" + port + "\n" + key.Fingerprint,
                    L.Get("RemoteTrust"), L.Get("S0994"))) { _status.Text = L.Get("S1152"); return; }
                // The accepted fingerprint is pinned on the account before the second probe, so
                // the save below stores it.
                account = account with { Connection = connection with { HostKey = key.Fingerprint } };
                await ProbeAsync();
            }
            _cancel.Token.ThrowIfCancellationRequested();
            await DocumentCloudAccounts.SaveAsync(account);
            _remoteSecret.Text = _sessionToken.Text = "";
            Connected = true; await Navigation.PopAsync();
        }
        catch (RemoteHostKeyException) { _status.Text = L.Get("RemoteKeyChanged"); }
        catch (OperationCanceledException) { _status.Text = L.Get("RemoteTimeout"); }
        catch (FormatException) { throw; }
        catch (DocumentPreviewException) { throw; }
        catch { _status.Text = L.Get("RemoteConnectFailed"); }
        finally { _remote.IsEnabled = true; }
    }
}
