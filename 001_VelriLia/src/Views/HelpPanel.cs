/*
 * Builds a three-tab help view: the first two tabs share one form (reply email, message, consent),
 * with each tab's entries kept as a separate draft, and the third tab shows contact text. Open is
 * the single path for switching tabs: it saves the fields of the tab being left through Remember,
 * then loads the draft of the target tab. Both send actions run between Busy(true) and
 * Busy(false), which lock the form and tab buttons and set _sending so that Open, Reset and Back
 * do nothing in the meantime. Retrying an unchanged message reuses its request id, and any change
 * to the tab or body creates a new one.
 */
using System.Net.Mail;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class HelpPanel : ContentView
{
    /// <summary>
    /// Bottom navigation row; SetSettingsMode hides it when the panel is embedded in settings.
    /// </summary>
    private readonly View _navigation;
    private readonly Entry _email = new()
    {
        Keyboard = Keyboard.Email,
        MaxLength = 254,
        FontSize = 14,
        BackgroundColor = Colors.Transparent,
        Placeholder = "name@example.com"
    };
    private readonly Editor _message = new()
    {
        MaxLength = 3500,
        HeightRequest = 180,
        FontSize = 14,
        BackgroundColor = Colors.Transparent
    };
    private readonly CheckBox _consent = new() { Color = ThemeService.Accent };
    private readonly Label _status = DocumentUi.Text("", 13, false, true);
    private readonly VerticalStackLayout _form = new() { Spacing = 12 };
    private readonly VerticalStackLayout _contacts = new() { Spacing = 12 };
    private readonly Button _send;
    private readonly Button _logs;
    private readonly List<SegmentButton> _tabs = [];
    /// <summary>
    /// Keyed by tab index; only 0 and 1 are ever stored, because Remember skips the contacts tab.
    /// </summary>
    private readonly Dictionary<int, (string Email, string Text, bool Consent)> _drafts = [];
    /// <summary>
    /// The same set instance is passed to every SupportLogSender.SendAsync call, so whatever it
    /// records lasts for the panel's lifetime.
    /// </summary>
    private readonly HashSet<string?> _sentReports = [];
    private int _tab;
    private bool _sending;
    /// <summary>
    /// Kept while _signature matches the next attempt, so a retry of identical content sends the
    /// same id.
    /// </summary>
    private string? _requestId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Tab plus body of the last unsent attempt; cleared after a successful send so that the same
    /// text sent later gets a new id.
    /// </summary>
    private string? _signature;

    public event Action? BackRequested;
    public event Action<string>? NavigateRequested;

    public HelpPanel()
    {
        DocumentUi.Surface(this, false);
        Grid root = new()
        {
            RowDefinitions =
            [
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            ]
        };

        Grid tabs = new()
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            ]
        };
        string[] names = [L.Get("HelpTab"), L.Get("SuggestionTab"), L.Get("ContactsTab")];
        for (int i = 0; i < 3; i++)
        {
            // A for-loop variable is shared across iterations, so without this copy every handler
            // would call Open(3).
            int index = i;
            SegmentButton tab = new() { Text = names[i], Padding = new Thickness(2, 0) };
            tab.Clicked += (_, _) => Open(index);
            _tabs.Add(tab);
            tabs.Add(tab, i);
        }
        root.Add(new Grid { Padding = DocumentUi.PageHeaderPadding, Children = { DocumentUi.Card(tabs, default) } });

        _email.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        _message.SetAppThemeColor(Editor.TextColorProperty, Colors.Black, Colors.White);
        _form.Add(DocumentUi.Text(L.Get("HelpReplyEmail"), 14, false, false));
        _form.Add(DocumentUi.Card(_email, new Thickness(12, 4)));
        _form.Add(DocumentUi.Card(_message, new Thickness(10, 6)));
        Grid consentLine = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new(new GridLength(40)), new(GridLength.Star) },
            ColumnSpacing = 4
        };
        consentLine.Add(_consent);
        Label link = DocumentUi.Text(L.Get("HelpConsent"), 12, false, true);
        link.TextDecorations = TextDecorations.Underline;
        TapGestureRecognizer tap = new();
        tap.Tapped += async (_, _) => await Browser.Default.OpenAsync("https://feedback.example/support/consent", BrowserLaunchMode.SystemPreferred);
        link.GestureRecognizers.Add(tap);
        consentLine.Add(link, 1);
        _form.Add(consentLine);
        _send = DocumentUi.Button(L.Get("HelpSendMessage"), SendAsync, true);
        _logs = DocumentUi.Button(L.Get("HelpSendLogs"), SendLogsAsync);
        _form.Add(_send);
        _form.Add(_logs);
        _status.IsVisible = false;
        _form.Add(_status);

        _contacts.Padding = new Thickness(0, 36, 0, 16);
        _contacts.Spacing = 4;
        Label contactHeading = DocumentUi.Text(L.Get("ContactDeveloperHeading"), 12, false, true);
        contactHeading.HorizontalTextAlignment = TextAlignment.Start;
        _contacts.Add(contactHeading);
        Label email = DocumentUi.Text("contact@feedback.example", 14, true);
        email.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        email.HorizontalTextAlignment = TextAlignment.Start;
        _contacts.Add(email);

        root.Add(new ScrollView { Content = new VerticalStackLayout { Padding = new Thickness(16, 0, 16, 16), Spacing = 12, Children = { _form, _contacts } } }, 0, 1);
        _navigation = AssistantPanel.BuildNavigation("help", s => NavigateRequested?.Invoke(s));
        root.Add(_navigation, 0, 2);
        Content = root;
        // Runs last, once every control exists, to select tab 0 and prefill the email.
        Reset();
        // Subscribing only while loaded keeps the theme event from holding a removed panel, and
        // the immediate Paint picks up any theme change missed while unloaded.
        Loaded += (_, _) => { ThemeService.Changed += Paint; Paint(); };
        Unloaded += (_, _) => ThemeService.Changed -= Paint;
    }

    private void Paint()
    {
        for (int i = 0; i < _tabs.Count; i++)
        {
            _tabs[i].BackgroundColor = i == _tab ? ThemeService.Accent : Colors.Transparent;
            _tabs[i].TextColor = i == _tab ? ThemeService.OnAccent : ThemeService.Text;
        }
    }

    private void Remember()
    {
        // The contacts tab has no form, so there is nothing to save for it.
        if (_tab < 2)
            _drafts[_tab] = (_email.Text ?? "", _message.Text ?? "", _consent.IsChecked);
    }

    private void Open(int tab)
    {
        if (_sending)
            return;
        // Must run before _tab changes, so the fields are stored under the tab being left.
        Remember();
        _tab = tab;
        _status.IsVisible = false;
        _form.IsVisible = tab < 2;
        _contacts.IsVisible = tab == 2;
        _logs.IsVisible = tab == 0;
        if (tab < 2)
        {
            (string Email, string Text, bool Consent) draft = _drafts.GetValueOrDefault(tab,
                (CloudAccountService.Current.IsSignedIn ? CloudAccountService.Current.Email : "", "", false));
            _email.Text = draft.Email;
            _message.Text = draft.Text;
            _consent.IsChecked = draft.Consent;
            _message.Placeholder = L.Get(tab == 0 ? "S1341" : "S1340");
        }
        Paint();
    }

    public void Reset()
    {
        if (_sending)
            return;
        // Open's Remember saves the current fields first, so this prefilled email also goes into
        // the current tab's draft.
        if (string.IsNullOrWhiteSpace(_email.Text))
            _email.Text = CloudAccountService.Current.IsSignedIn ? CloudAccountService.Current.Email : "";
        Open(0);
    }

    public void SetSettingsMode(bool value) => _navigation.IsVisible = !value;
    public bool Back()
    {
        // Always reports the back press as handled, but raises no event while a send is in
        // progress.
        if (!_sending)
            BackRequested?.Invoke();
        return true;
    }

    private void Status(string text)
    {
        _status.Text = text;
        _status.IsVisible = true;
    }

    private void Busy(bool value)
    {
        _sending = value;
        // The tab buttons are disabled as well, so the form cannot switch to another draft
        // mid-send.
        _send.IsEnabled = _logs.IsEnabled = _consent.IsEnabled = !value;
        _email.IsReadOnly = _message.IsReadOnly = value;
        foreach (SegmentButton tab in _tabs)
            tab.IsEnabled = !value;
    }

    private async Task SendAsync()
    {
        if (_sending)
            return;
        string email = _email.Text?.Trim() ?? "";
        string text = _message.Text?.Trim() ?? "";
        // TryCreate also accepts forms such as a display name with an address in angle brackets,
        // whose Address differs from the input, so the equality check rejects them. The dot check
        // rejects host-only addresses such as "a@b".
        if (!MailAddress.TryCreate(email, out MailAddress? parsed) || parsed.Address != email || !email.Contains('.'))
        {
            Status(L.Get("HelpInvalidEmail"));
            return;
        }
        // Measured after trimming, so "  ab " counts as 2 characters and is rejected.
        if (text.Length < 3)
        {
            Status(L.Get("S0688"));
            return;
        }
        if (!_consent.IsChecked)
        {
            Status(L.Get("HelpConsentRequired"));
            return;
        }
        string body = $"Reply email: {email}\nConsent: support-2026-10-14; accepted\n\n{text}";
        // The tab prefix makes the same text on the other tab count as a new request.
        string signature = $"{_tab}:{body}";
        if (signature != _signature)
        {
            _requestId = Guid.NewGuid().ToString("N");
            _signature = signature;
        }
        Busy(true);
        try
        {
            // _requestId is set from the start and is only ever replaced by new GUIDs, so it is
            // not null here. The category follows the tab: support on tab 0, suggestion on tab 1.
            await FeedbackClient.SendAsync(_requestId!, body, _tab == 0 ? "support" : "suggestion");
            // After success the message and consent are cleared but the email is kept, and
            // Remember saves that state as the tab's draft.
            _message.Text = "";
            _consent.IsChecked = false;
            Remember();
            _signature = null;
            Status(L.Get("S1510"));
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is shown as is; any other failure gets the generic text below.
            Status(ex.Message);
        }
        catch
        {
            Status(L.Get("S0775"));
        }
        finally
        {
            Busy(false);
        }
    }

    private async Task SendLogsAsync()
    {
        if (_sending)
            return;
        // The confirmation dialog needs a hosting page; if the panel is not attached, nothing
        // happens.
        Page? page = Window?.Page;
        if (page is null)
            return;
        if (!await AppDialogs.AlertAsync(page, L.Get("HelpSendLogs"), L.Get("HelpLogsConfirm"), L.Get("S1010"), L.Get("S0994")))
            return;
        Busy(true);
        try
        {
            (int sent, int total, bool complete) = await SupportLogSender.SendAsync(_sentReports);
            // With no logs found, a dedicated message is shown; a complete send shows the sent
            // count; otherwise both counts are shown, e.g. 2 of 5.
            Status(total == 0
                ? L.Get("HelpNoLogs")
                : complete
                    ? L.F("HelpLogsSent", sent)
                    : L.F("HelpLogsPartial", sent, total));
        }
        catch
        {
            Status(L.Get("S0775"));
        }
        finally
        {
            Busy(false);
        }
    }
}
