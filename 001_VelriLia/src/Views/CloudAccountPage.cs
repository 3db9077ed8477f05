/*
 * Builds a settings page for signing in to, registering with and managing a cloud account. It also
 * works as a password re-confirmation dialog when given an owner email. The constructor builds
 * both an auth panel and an account panel up front. Update reads CloudAccountService state and the
 * local _register and _working flags to choose which panel shows and which controls are enabled.
 * Service calls run inside RunAsync, which sets _working, turns exceptions into status text and
 * handles profile-restart requests. Linking Yandex or VK ID first pushes a second instance of this
 * page in confirm mode and waits on its Confirmation task.
 */
using Shapes = Microsoft.Maui.Controls.Shapes;
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class CloudAccountPage : EmbeddedSettingsPage
{
    /// <summary>
    /// The shared service instance whose sign-in state, email and status drive Update. The page
    /// subscribes to its Changed event only while active.
    /// </summary>
    private readonly CloudAccountService _service = CloudAccountService.Current;
    /// <summary>
    /// When true, finishing the page replaces the app root instead of closing settings, and the
    /// scroll content stays hidden until EnsureLoadedAsync has checked the sign-in state.
    /// </summary>
    private readonly bool _startup;
    private readonly Entry _email = new() { Placeholder = L.Get("S1684"), Keyboard = Keyboard.Email, TextColor = Colors.White, BackgroundColor = Colors.Transparent };
    private readonly Entry _password = new() { Placeholder = L.Get("S1067"), IsPassword = true, TextColor = Colors.White, BackgroundColor = Colors.Transparent };
    private readonly Entry _confirm = new() { Placeholder = L.Get("S1133"), IsPassword = true, TextColor = Colors.White, BackgroundColor = Colors.Transparent };
    private readonly Label _status = new() { FontSize = 13, HorizontalTextAlignment = TextAlignment.Center, TextColor = ThemeService.Text };
    private readonly Label _identity = new() { TextColor = Colors.White, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
    private readonly Button _submit = new() { Text = L.Get("S0246"), BackgroundColor = Color.FromArgb("#6750A4"), TextColor = Colors.White, CornerRadius = 8 };
    /// <summary>
    /// Second tab of the auth panel; clicking it switches the form to registration through SetMode.
    /// </summary>
    private readonly Button _mode = new() { Text = L.Get("S1343"), BackgroundColor = Colors.Transparent, TextColor = Colors.White, Padding = 0, FontSize = 16 };
    private readonly Button _loginTab = new() { Text = L.Get("S0274"), BackgroundColor = Colors.Transparent, TextColor = Colors.White, Padding = 0, FontSize = 16 };
    /// <summary>
    /// Underline under the active tab; Update moves it between grid column 0 and column 1 according
    /// to _register.
    /// </summary>
    private readonly BoxView _tabIndicator = new() { HeightRequest = 2, VerticalOptions = LayoutOptions.End };
    private readonly Grid _tabs = new() { ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(GridLength.Star) }, HeightRequest = 44 };
    private readonly Label _authHelp;
    private readonly Border _confirmField;
    private readonly ActivityIndicator _spinner = new() { Color = Colors.White };
    private readonly VerticalStackLayout _auth = new() { Spacing = 10 };
    private readonly VerticalStackLayout _account = new() { Spacing = 10 };
    private readonly Button _exit;
    private readonly Grid _accountHeader = new() { ColumnDefinitions = new ColumnDefinitionCollection { new(new GridLength(40)), new(GridLength.Star) }, ColumnSpacing = 8 };
    private readonly Image _logo = new() { Source = "sovalogo.png", WidthRequest = 80, HeightRequest = 80, HorizontalOptions = LayoutOptions.Center };
    /// <summary>
    /// Assigned later in the constructor, before the first Update call, so FitAccountWidth and
    /// Update can rely on it being set.
    /// </summary>
    private VerticalStackLayout _pageStack = null!;
    /// <summary>
    /// Last width reported by the scroll view. It stays 0 until the first SizeChanged, and Update
    /// skips width fitting while it is 0.
    /// </summary>
    private double _viewportWidth;
    private readonly Label _syncStatus = DocumentUi.Text("", 12, false, true);
    private readonly VerticalStackLayout _unlinkPanel = new() { Spacing = 8, IsVisible = false };
    private readonly Button _linkYandex = new() { Text = L.Get("S1274") };
    private readonly Label _yandexStatus = DocumentUi.Text(L.Get("S1306"), 12, false, true);
    private readonly Entry _unlinkPassword = new() { Placeholder = L.Get("S1069"), IsPassword = true, IsVisible = false };
    /// <summary>
    /// Three-state link flag: null until a refresh has succeeded, then true or false. The link
    /// button refreshes, links or opens the unlink panel depending on which state it holds.
    /// </summary>
    private bool? _yandexLinked;
    private readonly Button _linkVk = new() { Text = "Проверить" };
    private readonly Label _vkStatus = DocumentUi.Text("Проверяем привязку…", 12, false, true);
    private readonly VerticalStackLayout _vkUnlinkPanel = new() { Spacing = 8, IsVisible = false };
    private readonly Entry _vkUnlinkPassword = new() { Placeholder = L.Get("S1069"), IsPassword = true, IsVisible = false };
    private bool? _vkLinked;
    private readonly CheckBox _consent = new() { IsChecked = false, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start, WidthRequest = 24, MinimumWidthRequest = 0 };
    private readonly Grid _consentRow = new() { ColumnDefinitions = new ColumnDefinitionCollection { new(new GridLength(24)), new(GridLength.Star) }, ColumnSpacing = 6, IsVisible = false };
    private bool _register;
    /// <summary>
    /// True while RunAsync is executing an action. It blocks further RunAsync calls, tab switches
    /// and the hardware back button, and disables the panels through Update.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Guards EnsureLoadedAsync, so the initialization work runs once even if Loaded fires again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// When set, the page is in confirm mode: the email is fixed to this value, the account panel
    /// is never shown, and a successful sign-in resolves Confirmation with true instead of syncing.
    /// </summary>
    private readonly string? _confirmOwner;
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult does not run the waiting caller inline
    /// inside this page's click handler or back-button override. Only the first TrySetResult takes
    /// effect; later calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _confirmation =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Caps the content width on phones and stand-alone pages but lets it fill when embedded. For
    /// example, a viewport 360 wide gives WidthRequest 360, a viewport 1000 wide gives 420, and a
    /// negative width is clamped to 0.
    /// </summary>
    private void FitAccountWidth()
    {
        if (IsEmbedded)
        {
            _pageStack.MaximumWidthRequest = double.PositiveInfinity;
            _pageStack.WidthRequest = -1;
            _pageStack.HorizontalOptions = LayoutOptions.Fill;
            return;
        }

        const double maxPhoneWidth = 420;
        _pageStack.MaximumWidthRequest = maxPhoneWidth;
        _pageStack.WidthRequest = Math.Min(maxPhoneWidth, Math.Max(0, _viewportWidth));
    }
    /// <summary>
    /// Queries the Yandex link state and rewrites the status label and button text. It then
    /// collapses the unlink panel and clears its password, so a finished unlink or link leaves no
    /// typed password behind.
    /// </summary>
    private async Task RefreshYandexAsync()
    {
        // Nothing to query when signed out, and in confirm mode the link rows belong to the
        // calling page.
        if (!_service.IsSignedIn || _confirmOwner is not null) return;
        var status = await _service.YandexLinkAsync();
        _yandexLinked = status.Linked;
        _yandexStatus.Text = status.Linked ? L.Get("S1174") : L.Get("S0723");
        _linkYandex.Text = status.Linked ? L.Get("S0961") : L.Get("S1170");
        _unlinkPanel.IsVisible = false;
        _unlinkPassword.IsVisible = false;
        _unlinkPassword.Text = "";
    }
    /// <summary>
    /// Same refresh as RefreshYandexAsync but for VK ID: it stores the state, updates the label and
    /// button, and resets the VK unlink panel and its password field.
    /// </summary>
    private async Task RefreshVkAsync()
    {
        if (!_service.IsSignedIn || _confirmOwner is not null) return;
        var status = await _service.VkLinkAsync();
        _vkLinked = status.Linked;
        _vkStatus.Text = status.Linked ? "VK ID привязан" : "VK ID не привязан";
        _linkVk.Text = status.Linked ? L.Get("S0961") : L.Get("S1170");
        _vkUnlinkPanel.IsVisible = false;
        _vkUnlinkPassword.IsVisible = false;
        _vkUnlinkPassword.Text = "";
    }

    /// <summary>
    /// Completes with true after a successful re-authentication in confirm mode, and with false if
    /// the page is left through FinishAsync or the back button.
    /// </summary>
    public Task<bool> Confirmation => _confirmation.Task;

    /// <summary>
    /// Builds every control once. Later state changes only toggle visibility and enablement in
    /// Update and SetMode, so nothing is rebuilt after construction.
    /// </summary>
    public CloudAccountPage(bool startup = false, string? confirmOwner = null)
    {
        _startup = startup;
        _confirmOwner = confirmOwner;
        BackgroundColor = Color.FromArgb("#201F25");
        Shell.SetNavBarIsVisible(this, false);
        _email.Text = _service.Email;
        _confirm.IsVisible = false;
        _tabs.Add(new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.End, Color = Color.FromArgb("#344957") });
        // The divider was just added as the last child, so Children[^1] is that line; spanning
        // both columns puts it under both tabs.
        _tabs.SetColumnSpan(_tabs.Children[^1], 2);
        _tabs.Add(_loginTab, 0, 0);
        _tabs.Add(_mode, 1, 0);
        // The indicator starts in the login column; Update moves it to column 1 in register mode.
        _tabs.Add(_tabIndicator, 0, 0);
        _tabs.Margin = new Thickness(0, 0, 0, 12);
        _auth.Children.Add(_tabs);
        _auth.Children.Add(DocumentUi.Text(L.Get("S0079"), 12, muted: true));
        _auth.Children.Add(Field(_email, ThinIcon.Mail));
        _auth.Children.Add(Field(_password, ThinIcon.Lock, true));
        _confirmField = Field(_confirm, ThinIcon.Lock, true);
        _confirmField.IsVisible = false;
        _auth.Children.Add(_confirmField);
        // Builds the consent row from a checkbox and a label whose second span opens a legal
        // document page when tapped. CheckedChanged calls Update because the submit button stays
        // disabled in register mode until the box is ticked.
        _consentRow.Add(_consent); var consentText = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center, TextColor = Colors.White }; var fs = new FormattedString(); fs.Spans.Add(new Span { Text = L.Get("S0371") }); var span = new Span { Text = L.Get("S1756"), TextDecorations = TextDecorations.Underline }; var tap = new TapGestureRecognizer(); tap.Tapped += async (_, _) => await ActiveNavigation.PushModalAsync(new LegalDocumentPage(true, true)); span.GestureRecognizers.Add(tap); fs.Spans.Add(span); consentText.FormattedText = fs; _consentRow.Add(consentText, 1, 0); _auth.Children.Add(_consentRow); _consent.CheckedChanged += (_, _) => Update();
        SemanticProperties.SetDescription(_consent, L.Get("S1467"));
        var recover = new Button { Text = L.Get("S0433"), BackgroundColor = Colors.Transparent, TextColor = Colors.White, HorizontalOptions = LayoutOptions.End, FontSize = 13, Padding = new Thickness(0), HeightRequest = 36 };
        var yandex = new Button { Text = L.Get("S1695"), WidthRequest = 44, HeightRequest = 44, MinimumWidthRequest = 44, Padding = 0, CornerRadius = 9, FontSize = 26, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, BackgroundColor = Color.FromArgb("#FC3F1D"), TextColor = Colors.White };
        var vk = new Button { Text = "VK", WidthRequest = 54, HeightRequest = 44, MinimumWidthRequest = 54, Padding = 0, CornerRadius = 9, FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, BackgroundColor = Color.FromArgb("#0077FF"), TextColor = Colors.White };
        SemanticProperties.SetDescription(yandex, L.Get("S0250"));
        ToolTipProperties.SetText(yandex, L.Get("S0250"));
        SemanticProperties.SetDescription(vk, "Войти через VK ID");
        ToolTipProperties.SetText(vk, "Войти через VK ID");
        _submit.HeightRequest = 46;
        _submit.FontSize = 15;
        _auth.Children.Add(recover);
        _auth.Children.Add(_submit);
        var orLine = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Star) }, ColumnSpacing = 12, Margin = new Thickness(0, 6) };
        orLine.Add(new BoxView { Color = Color.FromArgb("#344957"), HeightRequest = 1, VerticalOptions = LayoutOptions.Center }, 0, 0);
        orLine.Add(new Label { Text = L.Get("S1740"), FontSize = 12, TextColor = ThemeService.Text, VerticalOptions = LayoutOptions.Center }, 1, 0);
        orLine.Add(new BoxView { Color = Color.FromArgb("#344957"), HeightRequest = 1, VerticalOptions = LayoutOptions.Center }, 2, 0);
        var providers = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };
        providers.Add(yandex);
        providers.Add(vk);
        _auth.Children.Add(orLine);
        _auth.Children.Add(providers);
        // The device-login button exists only outside confirm mode. It needs a valid email and
        // prompts for one if the field does not parse as a mail address; a cancelled or invalid
        // prompt ends the handler. Once the device page reports success, the handler syncs and, on
        // the startup path, finishes.
        if (_confirmOwner is null)
            _auth.Add(DocumentUi.Button(L.Get("DeviceLoginTitle"), async () =>
            {
                if (_working) return;
                if (!System.Net.Mail.MailAddress.TryCreate(_email.Text, out _))
                {
                    var promptedEmail = await AppDialogs.PromptAsync(
                        DialogOwner, L.Get("DeviceLoginTitle"), L.Get("DeviceEmail"),
                        L.Get("S1310"), L.Get("S0994"));
                    if (!System.Net.Mail.MailAddress.TryCreate(promptedEmail, out _)) return;
                    _email.Text = promptedEmail!;
                }
                var page = new DeviceLoginPage(_email.Text ?? "");
                await ActiveNavigation.PushModalAsync(page);
                if (await page.Completion) await RunAsync(async () => { await _service.SyncAsync(); if (_startup) await FinishAsync(); });
            }));
        recover.Clicked += async (_, _) =>
            await ActiveNavigation.PushModalAsync(new AccountRecoveryPage(_email.Text ?? ""));
        yandex.Clicked += async (_, _) => await OpenYandexAccountAsync();
        vk.Clicked += async (_, _) => await LinkVkAsync();
        // With an unknown link state, the handler retries the refresh. With an unlinked account,
        // it starts the link flow with re-confirmation. With a linked account, it opens the inline
        // unlink panel and focuses its password field.
        _linkYandex.Clicked += async (_, _) =>
        {
            if (!_yandexLinked.HasValue) await RunAsync(RefreshYandexAsync);
            else if (_yandexLinked == false) await OpenYandexAccountAsync(true);
            else
            {
                _unlinkPanel.IsVisible = true;
                _unlinkPassword.IsVisible = true;
                _unlinkPassword.Focus();
            }
        };
        // The header back button goes through FinishAsync, which also resolves a pending
        // confirmation and handles the startup root swap.
        var back = DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), FinishAsync);
        _accountHeader.Add(back);
        RegisterHeader(_accountHeader);
        var title = DocumentUi.PageTitle(L.Get("S0124"));
        _accountHeader.Add(title, 1, 0);
        _account.Children.Add(_accountHeader);
        _identity.HorizontalTextAlignment = TextAlignment.Start;
        _identity.FontSize = 16;
        _identity.FontAttributes = FontAttributes.Bold;
        _identity.LineBreakMode = LineBreakMode.MiddleTruncation;
        _identity.MaxLines = 1;
        var userRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new(new GridLength(36)), new(GridLength.Star) },
            ColumnSpacing = 10,
            Padding = new Thickness(12)
        };
        userRow.Add(new ThinIconView
        {
            Icon = ThinIcon.User,
            WidthRequest = 24,
            HeightRequest = 24,
            IconColor = ThemeService.Muted,
            VerticalOptions = LayoutOptions.Center
        });
        userRow.Add(_identity, 1, 0);
        _account.Add(DocumentUi.Card(userRow));
        var sync = new VerticalStackLayout { Spacing = 4 };
        sync.Add(DocumentUi.Text(L.Get("S1394"), 14, true));
        sync.Add(_syncStatus);
        var syncRow = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(new GridLength(40)) }, ColumnSpacing = 8 };
        syncRow.Add(sync);
        // Manual sync button; it goes through RunAsync so it is ignored while another action is
        // running and its errors appear in the status label.
        syncRow.Add(DocumentUi.IconButton(ThinIcon.Refresh, L.Get("S1402"),
            () => RunAsync(_service.SyncAsync)), 1, 0);
        var syncCard = new VerticalStackLayout { Spacing = 8 };
        syncCard.Add(syncRow); syncCard.Add(DocumentUi.Text(L.Get("S0356"), 12, muted: true)); _account.Add(DocumentUi.Card(syncCard, 12));
        _account.Add(DocumentUi.Button(L.Get("DeviceApproveTitle"), async () => await ActiveNavigation.PushModalAsync(new DeviceApprovalPage())));
        _account.Add(DocumentUi.Text(L.Get("S1516"), 13, true, true));
        var yandexRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(32)), new(GridLength.Star), new(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        yandexRow.Add(new Border
        {
            WidthRequest = 32, HeightRequest = 32, BackgroundColor = Color.FromArgb("#FC3F1D"), StrokeThickness = 0,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 8 },
            Content = new Label { Text = L.Get("S1695"), TextColor = Colors.White, FontSize = 20, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
        }, 0, 0);
        var yandexText = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        yandexText.Add(DocumentUi.Text(L.Get("S1699"), 14, true));
        yandexText.Add(_yandexStatus);
        yandexRow.Add(yandexText, 1, 0);
        _linkYandex.BackgroundColor = Colors.Transparent;
        _linkYandex.TextColor = ThemeService.Text;
        _linkYandex.FontSize = 12;
        _linkYandex.Padding = new Thickness(6, 0);
        _linkYandex.HeightRequest = 40;
        _linkYandex.MinimumWidthRequest = 0;
        yandexRow.Add(_linkYandex, 2, 0);
        _unlinkPanel.Add(DocumentUi.Text(L.Get("S0206"), 12, muted: true));
        _unlinkPanel.Add(Field(_unlinkPassword, ThinIcon.Lock, true));
        // Unlink needs the password typed into _unlinkPassword; OpenYandexUnlinkAsync asks for
        // confirmation before sending it.
        _unlinkPanel.Add(DocumentUi.Button(L.Get("S1191"),
            async () => await OpenYandexUnlinkAsync()));
        _unlinkPanel.Add(DocumentUi.Button(L.Get("S0457"),
            async () => await ActiveNavigation.PushModalAsync(new AccountRecoveryPage(_service.Email))));
        // Cancel only hides the panel and wipes the typed password; the stored link state is left
        // as it was.
        _unlinkPanel.Add(DocumentUi.Button(L.Get("S0994"), () =>
        {
            _unlinkPanel.IsVisible = false;
            _unlinkPassword.IsVisible = false;
            _unlinkPassword.Text = "";
        }));
        var yandexAccountCard = new VerticalStackLayout { Spacing = 10 };
        yandexAccountCard.Add(yandexRow);
        yandexAccountCard.Add(_unlinkPanel);
        _account.Add(DocumentUi.Card(yandexAccountCard, 12));
        var vkRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new(new GridLength(32)), new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 10
        };
        vkRow.Add(new Border
        {
            WidthRequest = 32, HeightRequest = 32, BackgroundColor = Color.FromArgb("#0077FF"), StrokeThickness = 0,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 8 },
            Content = new Label { Text = "VK", TextColor = Colors.White, FontSize = 10, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
        }, 0, 0);
        var vkText = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        vkText.Add(DocumentUi.Text("VK ID", 14, true));
        vkText.Add(_vkStatus);
        vkRow.Add(vkText, 1, 0);
        _linkVk.BackgroundColor = Colors.Transparent;
        _linkVk.TextColor = ThemeService.Text;
        _linkVk.FontSize = 12;
        _linkVk.Padding = new Thickness(6, 0);
        _linkVk.HeightRequest = 40;
        _linkVk.MinimumWidthRequest = 0;
        vkRow.Add(_linkVk, 2, 0);
        _vkUnlinkPanel.Add(DocumentUi.Text("Для отвязки подтвердите пароль ElraTra ID.", 12, muted: true));
        _vkUnlinkPanel.Add(Field(_vkUnlinkPassword, ThinIcon.Lock, true));
        // Sends the typed password to VkLinkAsync and then refreshes, which collapses the panel
        // and clears the field.
        _vkUnlinkPanel.Add(DocumentUi.Button(L.Get("S1191"), async () =>
            await RunAsync(async () => { await _service.VkLinkAsync(_vkUnlinkPassword.Text ?? ""); await RefreshVkAsync(); })));
        _vkUnlinkPanel.Add(DocumentUi.Button(L.Get("S0457"), async () =>
            await ActiveNavigation.PushModalAsync(new AccountRecoveryPage(_service.Email))));
        _vkUnlinkPanel.Add(DocumentUi.Button(L.Get("S0994"), () =>
        {
            _vkUnlinkPanel.IsVisible = false;
            _vkUnlinkPassword.IsVisible = false;
            _vkUnlinkPassword.Text = "";
        }));
        // Same three-way choice as the Yandex button, keyed on _vkLinked.
        _linkVk.Clicked += async (_, _) =>
        {
            if (!_vkLinked.HasValue) await RunAsync(RefreshVkAsync);
            else if (_vkLinked == false) await LinkVkAsync(true);
            else
            {
                _vkUnlinkPanel.IsVisible = true;
                _vkUnlinkPassword.IsVisible = true;
                _vkUnlinkPassword.Focus();
            }
        };
        var vkAccountCard = new VerticalStackLayout { Spacing = 10 };
        vkAccountCard.Add(vkRow);
        vkAccountCard.Add(_vkUnlinkPanel);
        _account.Add(DocumentUi.Card(vkAccountCard, 12));
        _account.Add(DocumentUi.Text(L.Get("S1623"), 13, true, true));
        var accountActions = new VerticalStackLayout { Spacing = 0 };
        accountActions.Add(AccountRow(L.Get("S1079"), ThinIcon.User,
            async () => await ActiveNavigation.PushModalAsync(new AccountProfilesPage())));
        var accountSeparator = new BoxView { HeightRequest = 1, Color = ThemeService.Muted, Opacity = 0.25, Margin = new Thickness(12, 0) };
        accountActions.Add(accountSeparator);
        accountActions.Add(AccountRow(L.Get("S0929"), ThinIcon.Add,
            async () => await ActiveNavigation.PushModalAsync(new AccountMergePage())));
        _account.Add(DocumentUi.Card(accountActions));
        _account.Add(AccountRow(L.Get("S0322"), ThinIcon.WindowClose,
            async () =>
            {
                // Logout runs only when the dialog returns true for its confirm choice.
                if (await AppDialogs.AlertAsync(
                    DialogOwner, L.Get("S0324"), L.Get("S1397"), L.Get("S0321"), L.Get("S0994")))
                    await RunAsync(_service.LogoutAsync);
            }, true));
        _account.Add(AccountRow(L.Get("S1577"), ThinIcon.Delete,
            async () => await ActiveNavigation.PushModalAsync(new DeleteAccountPage()), true));
        // Its text and visibility are set in Update: it is hidden whenever the account panel shows
        // and reads cancel, back or another label depending on mode and sign-in state.
        _exit = new Button
        {
            Text = L.Get("S1311"),
            TextColor = Colors.White,
            BackgroundColor = Colors.Transparent,
            BorderColor = Color.FromArgb("#617F92"),
            BorderWidth = 1,
            CornerRadius = 8,
            HeightRequest = 46,
            FontSize = 14,
            Padding = new Thickness(8, 0)
        };
        _authHelp = new Label { Text = L.Get("S0493"), FontSize = 13, TextColor = ThemeService.Text,
            HorizontalTextAlignment = TextAlignment.Center, Padding = new Thickness(0, 8) };
        var authHelpTap = new TapGestureRecognizer();
        authHelpTap.Tapped += async (_, _) =>
            await ActiveNavigation.PushModalAsync(new AuthorizationInfoPage());
        _authHelp.GestureRecognizers.Add(authHelpTap);
        _pageStack = new VerticalStackLayout
            { Padding = new Thickness(24, 24), Spacing = 14, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, MaximumWidthRequest = 420 };
        _pageStack.Children.Add(_logo);
        // Confirm mode: the email is prefilled and read-only, and tabs and provider buttons are
        // hidden, so only a password sign-in for the given owner is possible.
        if (confirmOwner is not null)
        {
            _pageStack.Children.Add(new Label
            {
                Text = L.Get("S1184"),
                TextColor = ThemeService.Text,
                HorizontalTextAlignment = TextAlignment.Center
            });
            _email.Text = confirmOwner;
            _email.IsReadOnly = true;
            _tabs.IsVisible = false;
            providers.IsVisible = false;
            orLine.IsVisible = false;
            _submit.Text = L.Get("S1189");
        }
        _pageStack.Children.Add(_auth);
        _pageStack.Children.Add(_account);
        _pageStack.Children.Add(_spinner);
        _pageStack.Children.Add(_status);
        _pageStack.Children.Add(new VerticalStackLayout { Spacing = 2, Children = { _exit, _authHelp } });
        var legal = new VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        legal.Add(LegalLink(L.Get("S1221"), false));
        legal.Add(LegalLink(L.Get("S0924"), true));
        var webSite = new Label
        {
            Text = "VelriLia ↗", FontSize = 15, TextColor = ThemeService.Text,
            HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(0, 6)
        };
        var websiteTap = new TapGestureRecognizer();
        // Opening the site in the system browser runs through RunAsync so a failure shows in the
        // status label.
        websiteTap.Tapped += async (_, _) => await RunAsync(async () =>
            await Browser.Default.OpenAsync("https://office.example", BrowserLaunchMode.SystemPreferred));
        webSite.GestureRecognizers.Add(websiteTap);
        legal.Add(webSite);
        _pageStack.Children.Add(legal);
        var centeredContent = new Grid { HorizontalOptions = LayoutOptions.Fill };
        centeredContent.Children.Add(_pageStack);
        var scroll = new ScrollView { Content = centeredContent, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
        // Setting the inner grid's minimum height to the viewport height lets the centred stack
        // sit in the middle of a tall screen. Storing the width and refitting keeps the
        // phone-width cap current after rotation or resize.
        scroll.SizeChanged += (_, _) =>
        {
            centeredContent.MinimumHeightRequest = Math.Max(0, scroll.Height);
            _viewportWidth = scroll.Width;
            FitAccountWidth();
        };
        var content = new Grid { SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.SoftInput) };
        content.Children.Add(scroll);
        // On the startup path the scroll content stays hidden behind a loading view until
        // EnsureLoadedAsync knows whether the user is already signed in.
        var startupLoading = new StartupLoadingView { IsVisible = startup };
        if (startup)
        {
            scroll.IsVisible = false;
            content.Children.Add(startupLoading);
        }
        Content = content;
        ThemeService.BindSettingsPage(this);
        title.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        yandex.TextColor = Colors.White;
        vk.TextColor = Colors.White;
        _tabIndicator.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        // Validation failures are thrown as InvalidOperationException so RunAsync shows their
        // message in the status label.
        _submit.Clicked += async (_, _) => await RunAsync(async () =>
        {
            if (_register && !_consent.IsChecked) throw new InvalidOperationException(L.Get("S0379"));
            if (_register && _password.Text != _confirm.Text)
                throw new InvalidOperationException(L.Get("S1066"));
            var email = _email.Text ?? "";
            var password = _password.Text ?? "";
            // Registration always needs an email code. Sign-in tries a plain password first and
            // falls back to email-code verification only when the service reports the AUTH-VERIFY
            // code. A cancelled code page returns without clearing the password fields.
            if (_register)
            {
                if (!await VerifyAsync(email, "register", (id, code) =>
                    _service.AuthenticateAsync(email, password, true, true, id, code))) return;
            }
            else
            {
                try { await _service.AuthenticateAsync(email, password, false, false); }
                catch (CloudAccountService.AccountAuthException ex) when (ex.Code == "AUTH-VERIFY")
                {
                    if (!await VerifyAsync(email, "verify", (id, code) =>
                        _service.AuthenticateAsync(email, password, false, false, id, code))) return;
                }
            }
            // Passwords are cleared only after authentication succeeded.
            _password.Text = ""; _confirm.Text = "";
            // In confirm mode the page closes itself and reports success without syncing; the
            // caller continues from its await on Confirmation.
            if (_confirmOwner is not null)
            {
                await ActiveNavigation.PopModalAsync();
                _confirmation.TrySetResult(true);
                return;
            }
            // After a normal sign-in, data is synced and both link states are fetched so the
            // account panel opens with current values.
            await _service.SyncAsync();
            await RefreshYandexAsync();
            await RefreshVkAsync();

            if (_startup) await FinishAsync();
        });
        // Switches between login and register layout. It is ignored while an action runs or when
        // the mode is unchanged, and it unticks consent so each switch into registration asks for
        // it again.
        void SetMode(bool register)
        {
            if (_working || _register == register) return;
            _register = register;
            _confirm.IsVisible = _register;
            _confirmField.IsVisible = _register;
            _consentRow.IsVisible = _register;
            _consent.IsChecked = false;
            recover.IsVisible = !_register;
            _password.Placeholder = _register ? L.Get("S1074") : L.Get("S1067");
            _submit.Text = _register ? L.Get("S0492") : L.Get("S0246");
            Update();
        }

        _mode.Clicked += (_, _) => SetMode(true);
        _loginTab.Clicked += (_, _) => SetMode(false);
        _exit.Clicked += async (_, _) => await FinishAsync();
        // Initialization is deferred to Loaded; the page can already be shown before the service
        // has been initialized.
        Loaded += async (_, _) => await EnsureLoadedAsync(startupLoading, scroll);
        Update();
    }

    /// <summary>
    /// Initializes the service, then resets the email field, because the service email may only be
    /// known after initialization. When signed in outside startup, it enrolls the current key and
    /// loads link states. On startup, a signed-in user goes straight to the app shell, otherwise
    /// the login form is revealed.
    /// </summary>
    private async Task EnsureLoadedAsync(StartupLoadingView startupLoading, ScrollView scroll)
    {
        if (_loaded) return;

        _loaded = true;
        await RunAsync(async () =>
        {
            await _service.InitializeAsync();
            _email.Text = _confirmOwner ?? _service.Email;
            if (_service.IsSignedIn && !_startup)
            {
                await _service.EnrollCurrentKeyAsync();
                await RefreshYandexAsync();
                await RefreshVkAsync();
            }
        });

        if (_startup && _service.IsSignedIn)
        {
            await FinishAsync();
        }
        else if (_startup)
        {
            startupLoading.IsVisible = false;
            scroll.IsVisible = true;
        }
    }

    /// <summary>
    /// Pushes an email-code page that calls action with the entered code and a value passed as id.
    /// It returns whether the page reported completion. A restart request from action is held back
    /// until the page finishes and then rethrown.
    /// </summary>
    private async Task<bool> VerifyAsync(string email, string purpose,
        Func<string?, string, Task> action)
    {
        // A sign-in that switches profile lets the code page close; the restart comes from RunAsync.
        ProfileStorage.RestartRequiredException? restart = null;
        var page = new EmailCodePage(email, purpose, async (id, code) =>
        {
            try { await action(id, code); }
            catch (ProfileStorage.RestartRequiredException ex) { restart = ex; }
        });
        await ActiveNavigation.PushModalAsync(page);
        var confirmed = await page.Completion;
        return restart is null ? confirmed : throw restart;
    }

    /// <summary>
    /// Builds a tappable settings row. Normal rows show an icon, the title and a chevron in three
    /// columns. Destructive rows drop both icons and centre a red title across all three columns.
    /// </summary>
    private static View AccountRow(string title, ThinIcon icon, Action action, bool destructive = false)
    {
        var grid = new Grid
        {
            Padding = new Thickness(12, 0),
            MinimumHeightRequest = 48,
            ColumnSpacing = 10,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(24)), new(GridLength.Star), new(new GridLength(18))
            }
        };
        var color = destructive ? Color.FromArgb("#E78983") : ThemeService.Muted;
        if (!destructive)
        {
            grid.Add(new ThinIconView { Icon = icon, WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center, IconColor = color });
        }
        var label = DocumentUi.Text(title, 14, false, false);
        label.VerticalOptions = LayoutOptions.Center;
        if (destructive)
        {
            label.TextColor = color;
            label.HorizontalTextAlignment = TextAlignment.Center;
            grid.Add(label);
            Grid.SetColumnSpan(label, 3);
        }
        else
        {
            grid.Add(label, 1, 0);
        }
        if (!destructive)
        {
            grid.Add(new ThinIconView { Icon = ThinIcon.ChevronRight, WidthRequest = 16, HeightRequest = 16, VerticalOptions = LayoutOptions.Center, IconColor = color }, 2, 0);
        }
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => action();
        grid.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(grid, true);
        SemanticProperties.SetDescription(grid, title);
        return grid;
    }

    /// <summary>
    /// Wraps an Entry in a rounded field with a leading icon. Password fields get an eye button
    /// that toggles IsPassword; a PropertyChanged handler keeps the button's accessible description
    /// and tooltip in step with the current state.
    /// </summary>
    private static Border Field(Entry entry, ThinIcon icon, bool password = false)
    {
        entry.VerticalTextAlignment = TextAlignment.Center;
        entry.HorizontalTextAlignment = TextAlignment.Start;
        entry.MinimumHeightRequest = 48;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(22)), new(GridLength.Star), new(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        var iconView = new ThinIconView
        {
            Icon = icon,
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Center
        };
        iconView.SetAppThemeColor(ThinIconView.IconColorProperty,
            Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
        row.Add(iconView);
        row.Add(entry, 1, 0);
        if (password)
        {
            var eye = DocumentUi.IconButton(ThinIcon.Eye, L.Get("S1207"), () => entry.IsPassword = !entry.IsPassword);
            entry.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(Entry.IsPassword))
                {
                    var text = entry.IsPassword ? L.Get("S1207") : L.Get("S1424");
                    SemanticProperties.SetDescription(eye, text);
                    ToolTipProperties.SetText(eye, text);
                }
            };
            row.Add(eye, 2, 0);
        }
        return new Border
        {
            Content = row,
            BackgroundColor = Color.FromArgb("#302D35"),
            Padding = new Thickness(12, 0),
            StrokeThickness = 0,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 8 }
        };
    }

    /// <summary>
    /// Underlined label that opens the legal document page; privacy selects which document.
    /// </summary>
    private Label LegalLink(string title, bool privacy)
    {
        var label = new Label { Text = title, FontSize = 12, TextColor = ThemeService.Text, TextDecorations = TextDecorations.Underline, HorizontalTextAlignment = TextAlignment.Center };
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await OpenLegalDocumentAsync(privacy);
        label.GestureRecognizers.Add(tap);
        return label;
    }

    private Task OpenLegalDocumentAsync(bool privacy)
        => ActiveNavigation.PushModalAsync(new LegalDocumentPage(privacy));

    /// <summary>
    /// Subscribes to service changes each time the page appears as a stand-alone page.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        Activate();
    }

    protected override void OnDisappearing()
    {
        DeactivateEmbedded();
        base.OnDisappearing();
    }

    /// <summary>
    /// Embedded hosts call this instead of OnAppearing, so width fitting and subscription happen
    /// here too.
    /// </summary>
    internal override Task ActivateEmbeddedAsync()
    {
        FitAccountWidth();
        Activate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Also called from OnDisappearing, so the page stops reacting to service changes whenever it
    /// is hidden.
    /// </summary>
    internal override void DeactivateEmbedded()
    {
        _service.Changed -= OnChanged;
    }

    /// <summary>
    /// Removing before adding keeps a single subscription when the page is activated more than
    /// once.
    /// </summary>
    private void Activate()
    {
        _service.Changed -= OnChanged;
        _service.Changed += OnChanged;
        Update();
    }
    /// <summary>
    /// Changed may be raised off the UI thread, so Update is dispatched to the main thread.
    /// </summary>
    private void OnChanged() => MainThread.BeginInvokeOnMainThread(Update);

    /// <summary>
    /// Recomputes every visual state from the service and local flags. It is safe to call
    /// repeatedly and runs before and after each RunAsync action.
    /// </summary>
    private void Update()
    {
        if (_viewportWidth > 0)
        {
            FitAccountWidth();
        }

        // Confirm mode always shows the auth form even when signed in, and never shows the account
        // panel.
        _auth.IsVisible = _confirmOwner is not null || !_service.IsSignedIn;
        _account.IsVisible = _confirmOwner is null && _service.IsSignedIn;
        _logo.IsVisible = !_account.IsVisible;
        _exit.IsVisible = !_account.IsVisible;
        _pageStack.VerticalOptions = _account.IsVisible ? LayoutOptions.Start : LayoutOptions.Center;
        _pageStack.Padding = _account.IsVisible ? new Thickness(16, 16) : new Thickness(24, 24);
        _syncStatus.Text = _service.Status;
        _authHelp.IsVisible = !_service.IsSignedIn && _confirmOwner is null;
        _authHelp.IsEnabled = !_working;
        Grid.SetColumn(_tabIndicator, _register ? 1 : 0);
        _loginTab.FontAttributes = _register ? FontAttributes.None : FontAttributes.Bold;
        _mode.FontAttributes = _register ? FontAttributes.Bold : FontAttributes.None;
        _loginTab.TextColor = _register ? ThemeService.Text : ThemeService.Accent;
        _mode.TextColor = _register ? ThemeService.Accent : ThemeService.Text;
        _identity.Text = _service.Email;
        _status.Text = _service.Status;
        var activity = _working || _service.IsBusy;
        // The status line is shown on the auth screen only while something is running, when signed
        // in, or when the status text starts with AUTH- or SYNC-. On the account screen it stays
        // hidden, and sync status goes to _syncStatus instead.
        _status.IsVisible = !_account.IsVisible
            && (activity || _service.IsSignedIn
            || _service.Status.StartsWith("AUTH-", StringComparison.Ordinal)
            || _service.Status.StartsWith("SYNC-", StringComparison.Ordinal));
        _spinner.IsVisible = activity;
        _spinner.IsRunning = activity;
        _auth.IsEnabled = !activity;
        _account.IsEnabled = !activity;
        _exit.IsEnabled = !activity;
        // In register mode submit also needs the consent box ticked; in login mode only the
        // activity state matters.
        _submit.IsEnabled = !activity && (!_register || _consent.IsChecked);
        _exit.Text = _confirmOwner is not null ? L.Get("S0994") : _service.IsSignedIn ? L.Get("S0664") : L.Get("S1311");
    }

    /// <summary>
    /// Runs one action at a time; a call made while another is running returns at once without
    /// running its action. A restart request shows an alert and restarts profile storage. Network
    /// and timeout failures get one localized message, and any other exception shows its own
    /// message.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_working) return;
        _working = true;
        Update();
        string? error = null;
        try { await action(); }
        catch (ProfileStorage.RestartRequiredException)
        {
            await AppDialogs.AlertAsync(DialogOwner, L.Get("S0126"), L.Get("S0350"), L.Get("S1310"));
            ProfileStorage.Restart();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            error = L.Get("S0062");
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally { _working = false; Update(); if (error is not null) { _status.Text = error; _status.IsVisible = true; } }
    }

    /// <summary>
    /// Resolves a pending confirmation with false; this has no effect if the confirmation already
    /// succeeded. On startup it replaces the root with the app shell, otherwise it closes settings.
    /// </summary>
    private Task FinishAsync()
    {
        if (_confirmOwner is not null)
            _confirmation.TrySetResult(false);

        if (_startup)
        {
            AppLock.SetRoot(new AppShell());
            return Task.CompletedTask;
        }

        return CloseSettingsAsync();
    }

    /// <summary>
    /// Returning true swallows the back press while an action runs, so the page cannot close
    /// mid-request; otherwise a pending confirmation is resolved as cancelled.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (_working) return true;
        if (_confirmOwner is not null)
            _confirmation.TrySetResult(false);
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// VK ID sign-in or linking inside RunAsync. When linking, the user first re-enters the account
    /// password on a nested confirm-mode page. After the consent dialog, the flow URL opens in the
    /// browser and completion is awaited by flow id. AUTH-VK-VERIFY with an email falls back to
    /// email-code verification.
    /// </summary>
    private async Task LinkVkAsync(bool link = false) =>
        await RunAsync(async () =>
        {
            if (link)
            {
                // The nested page has its own _working flag, so its sign-in is not blocked by the
                // RunAsync that is running on this page.
                var confirmation = new CloudAccountPage(false, _service.Email);
                await ActiveNavigation.PushModalAsync(confirmation);
                if (!await confirmation.Confirmation)
                    return;
            }
            if (!await AppDialogs.VkConsentAsync(DialogOwner))
                return;
            var flow = await _service.StartVkAccountAsync(link);
            await Browser.Default.OpenAsync(
                flow.Url, BrowserLaunchMode.SystemPreferred);
            try
            {
                await _service.CompleteVkAccountAsync(flow.FlowId);
            }
            catch (CloudAccountService.AccountAuthException ex)
                when (ex.Code == "AUTH-VK-VERIFY" && ex.Email is not null)
            {
                if (!await VerifyAsync(ex.Email, "vk",
                    (id, code) => _service.CompleteVkAccountAsync(
                        flow.FlowId, id, code)))
                    return;
            }
            await _service.SyncAsync();
            await RefreshYandexAsync();
            await RefreshVkAsync();
            if (_startup) await FinishAsync();
        });

    /// <summary>
    /// Yandex sign-in or linking inside RunAsync. After the optional re-confirmation and the
    /// consent dialog, the flow URL opens in the browser and the user pastes back the code the
    /// browser shows. A blank or cancelled code ends the flow, and the code is trimmed before use.
    /// </summary>
    private async Task OpenYandexAccountAsync(bool link = false) =>
        await RunAsync(async () =>
        {
            if (link)
            {
                var confirmation = new CloudAccountPage(false, _service.Email);
                await ActiveNavigation.PushModalAsync(confirmation);
                if (!await confirmation.Confirmation)
                    return;
            }
            if (!await AppDialogs.YandexConsentAsync(DialogOwner))
                return;
            CloudAccountService.YandexFlow flow = await _service.StartYandexAccountAsync(link);
            await Browser.Default.OpenAsync(
                flow.Url, BrowserLaunchMode.SystemPreferred);
            string? oauthCode = await AppDialogs.PromptAsync(
                DialogOwner,
                L.Get("S0280"), L.Get("S1336"), L.Get("S1310"), L.Get("S0994"));
            if (string.IsNullOrWhiteSpace(oauthCode))
                return;
            try
            {
                await _service.CompleteYandexAccountAsync(
                    flow.FlowId, oauthCode.Trim());
            }
            catch (CloudAccountService.AccountAuthException ex)
                when (ex.Code == "AUTH-YANDEX-VERIFY" && ex.Email is not null)
            {
                // Retries completion with the same flow id and trimmed code plus the email-code
                // values; a cancelled code page ends the flow without syncing.
                if (!await VerifyAsync(ex.Email, "yandex",
                    (id, code) => _service.CompleteYandexAccountAsync(
                        flow.FlowId, oauthCode.Trim(), id, code)))
                    return;
            }
            await _service.SyncAsync();
            await RefreshYandexAsync();
            if (_startup)
                await FinishAsync();
        });

    /// <summary>
    /// Asks for confirmation outside RunAsync, so a declined dialog never sets _working. It then
    /// sends the typed password to YandexLinkAsync and refreshes the link state.
    /// </summary>
    private async Task OpenYandexUnlinkAsync()
    {
        if (!await AppDialogs.AlertAsync(
            DialogOwner, L.Get("S0962"), L.Get("S0281"), L.Get("S0961"), L.Get("S0994")))
            return;
        await RunAsync(async () =>
        {
            await _service.YandexLinkAsync(_unlinkPassword.Text ?? "");
            await RefreshYandexAsync();
        });
    }
}
