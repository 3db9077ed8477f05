/*
 * Shows a scrollable list of cards, one for each kind of data that currently leaves the device,
 * built from sign-in state, settings flags and counts of configured accounts. The constructor lays
 * out the page and renders once while every count is still zero, so only setting-based cards
 * appear at first. OnAppearing loads the counts a single time and renders twice: once after the
 * account counts arrive and again after the privacy and Telegram state are fetched. Each render
 * rebuilds the card list from scratch through BuildEntries.
 */
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class ExternalDataPage : ContentPage
{
    private readonly VerticalStackLayout _items = new() { Spacing = 10 };
    private readonly Label _status = DocumentUi.Text("", 12, false, true);
    /// <summary>
    /// Can be supplied by the caller; when null it is filled from the cloud account service on
    /// first appearance. It stays null if the user is not signed in.
    /// </summary>
    private CloudPrivacy? _privacy;
    /// <summary>
    /// Set before any awaiting so that later appearances reuse the loaded state. It stays set after
    /// a failure, so a failed load is not retried.
    /// </summary>
    private bool _loaded;
    private bool _telegram;
    /// <summary>
    /// The counts stay zero until OnAppearing assigns them; a zero count hides the matching card.
    /// </summary>
    private int _mailAccounts;
    private int _calendarAccounts;
    private int _elratraCloudAccounts;
    private int _externalCloudAccounts;

    public ExternalDataPage(CloudPrivacy? privacy)
    {
        _privacy = privacy;
        Shell.SetNavBarIsVisible(this, false);
        DocumentUi.Surface(this);

        var header = new Grid
        {
            Padding = DocumentUi.PageHeaderPadding,
            ColumnSpacing = 6,
            ColumnDefinitions =
            {
                new ColumnDefinition(40),
                new ColumnDefinition(GridLength.Star)
            }
        };
        // The back button pops a modal, so the page is expected to be pushed modally.
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync()));
        header.Add(DocumentUi.PageTitle(L.Get("ExternalDataTitle")), 1);

        var body = new VerticalStackLayout
        {
            Padding = new Thickness(18, 4, 18, 24),
            Spacing = 10,
            Children =
            {
                DocumentUi.Text(L.Get("ExternalDataIntro"), 13),
                DocumentUi.Text(L.Get("ExternalDataActive"), 15, true),
                _items,
                _status
            }
        };
        var scroll = new ScrollView
        {
            Content = body,
            Margin = new Thickness(0, 0, 6, 0)
        };
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        ((Grid)Content).Add(header);
        ((Grid)Content).Add(scroll, 0, 1);
        // This first render runs before any counts are loaded.
        Render();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded)
            return;
        _loaded = true;
        _status.Text = L.Get("ExternalDataChecking");
        try
        {
            // Each await can throw; any values assigned before the failure are kept and still
            // rendered by the final Render in the catch path.
            _mailAccounts = (await new MailCredentialService().GetAccountsAsync()).Count;
            _calendarAccounts = (await CalendarAccounts.ListAsync()).Count;
            var cloudAccounts = await DocumentCloudAccounts.ListAsync();
            // Accounts whose Provider is exactly "sovacloud" are counted separately from all
            // others. For example, three cloud accounts with one "sovacloud" give 1 here and 2
            // external.
            _elratraCloudAccounts = cloudAccounts.Count(x => x.Provider == "sovacloud");
            _externalCloudAccounts = cloudAccounts.Count - _elratraCloudAccounts;
            // Renders early so that account cards show while the cloud service is still
            // initializing.
            Render();
            await CloudAccountService.Current.InitializeAsync();
            if (CloudAccountService.Current.IsSignedIn)
            {
                // ??= keeps a privacy object passed to the constructor and fetches one only when
                // none was given.
                _privacy ??= await CloudAccountService.Current.GetPrivacyAsync();
                // A Telegram lookup failure is swallowed, so it leaves _telegram unchanged and
                // does not switch the status to the partial message.
                try { _telegram = (await TelegramNotificationService.GetAsync()).Enabled; } catch { }
            }
            _status.Text = "";
        }
        catch
        {
            _status.Text = L.Get("ExternalDataPartial");
        }
        Render();
    }

    private void Render()
    {
        var entries = BuildEntries();
        // Clears the list first, so repeated calls replace the cards instead of appending to them.
        _items.Clear();
        if (entries.Count == 0)
        {
            // An empty entry list shows a single placeholder card instead of an empty area.
            _items.Add(DocumentUi.Card(DocumentUi.Text(L.Get("ExternalDataNone"), 14), new Thickness(14, 16)));
            return;
        }

        foreach (var entry in entries)
        {
            var icon = new ThinIconView
            {
                Icon = entry.Icon,
                WidthRequest = 22,
                HeightRequest = 22,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(1, 2, 0, 0)
            };
            icon.SetAppThemeColor(
                ThinIconView.IconColorProperty,
                Color.FromArgb("#0075A8"),
                Color.FromArgb("#00D9F5"));
            var content = new VerticalStackLayout { Spacing = 4 };
            content.Add(DocumentUi.Text(entry.Title, 15, true));
            var location = DocumentUi.Text(entry.Location, 11, true);
            location.SetAppThemeColor(
                Label.TextColorProperty,
                Color.FromArgb("#31566E"),
                Color.FromArgb("#B8CEE0"));
            content.Add(location);
            var operations = DocumentUi.Text(entry.Operations, 11, true);
            operations.SetAppThemeColor(
                Label.TextColorProperty,
                Color.FromArgb("#0075A8"),
                Color.FromArgb("#00D9F5"));
            content.Add(operations);
            content.Add(DocumentUi.Text(entry.Description, 13));
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(28), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
            row.Add(icon);
            row.Add(content, 1);
            _items.Add(DocumentUi.Card(row, new Thickness(14, 13)));
        }
    }

    private async Task CloseAsync()
    {
        await Navigation.PopModalAsync();
    }

    private List<Entry> BuildEntries()
    {
        var result = new List<Entry>();
        // Sign-in state is read on every build, so each render reflects the current state.
        var signedIn = CloudAccountService.Current.IsSignedIn;
        // Each argument is a key fragment. Title "Mail" becomes "ExternalDataMail", location
        // "ThirdParty" becomes "ExternalDataLocationThirdParty", and description "Mail" becomes
        // "ExternalDataMailDetails", all passed to L.Get.
        void Add(ThinIcon icon, string title, string location, string operations, string description)
        {
            result.Add(new Entry(
                icon,
                L.Get("ExternalData" + title),
                L.Get("ExternalDataLocation" + location),
                L.Get("ExternalData" + operations),
                L.Get("ExternalData" + description + "Details")));
        }

        // The order of these checks sets the order of the cards on screen.
        if (signedIn)
            Add(ThinIcon.User, "Account", "Own", "TransferStore", "Account");
        if (_mailAccounts > 0)
            Add(ThinIcon.Mail, "Mail", "ThirdParty", "TransferProcess", "Mail");
        if (_calendarAccounts > 0)
            Add(ThinIcon.Calendar, "Calendar", "ThirdParty", "TransferProcessStore", "Calendar");
        if (_elratraCloudAccounts > 0)
            Add(ThinIcon.Cloud, "ElratraCloud", "Own", "TransferProcessStore", "ElratraCloud");
        if (_externalCloudAccounts > 0)
            Add(ThinIcon.Cloud, "Cloud", "ThirdParty", "TransferProcessStore", "Cloud");
        if (signedIn && PrivacyPreferences.CloudSync)
            Add(ThinIcon.Refresh, "Sync", "Own", "TransferStore", "Sync");
        // These server-side cards need both a sign-in and a privacy flag that is explicitly true.
        // A null _privacy hides all of them.
        if (signedIn && _privacy?.Calendar == true)
            Add(ThinIcon.Calendar, "ServerCalendar", "Own", "TransferStore", "ServerCalendar");
        if (signedIn && _privacy?.Tokens == true)
            Add(ThinIcon.Lock, "ServerMailAccess", "Own", "TransferStore", "ServerMailAccess");
        if (signedIn && _privacy?.Connections == true)
            Add(ThinIcon.Cloud, "Connections", "Own", "TransferStore", "Connections");
        if (signedIn && _privacy?.Mail == true)
            Add(ThinIcon.Monitor, "MailMonitor", "Mixed", "TransferProcess", "MailMonitor");
        if (MailContentSettings.LoadExternalImages)
            Add(ThinIcon.Eye, "Images", "ThirdParty", "TransferProcess", "Images");
        if (PrivacyPreferences.Documents)
            Add(ThinIcon.Document, "Documents", "Own", "TransferProcess", "Documents");
        if (PrivacyPreferences.AI)
            Add(ThinIcon.Assistant, "AI", "ThirdParty", "TransferProcess", "AI");
        // Translation depends only on the Maximum preference and not on sign-in, unlike the
        // antivirus card below.
        if (!PrivacyPreferences.Maximum)
            Add(ThinIcon.Translate, "Translation", "Own", "TransferProcess", "Translation");
        if (signedIn && !PrivacyPreferences.Maximum && MailAntivirusSettings.Mode != MailAntivirusMode.Disabled)
            Add(ThinIcon.ShieldBug, "Antivirus", "Own", "TransferProcess", "Antivirus");
        if (ErrorReportingSettings.Mode != ErrorReportingMode.Off)
        {
            // Automatic mode maps to the TransferAutomatic key; every other mode that is not Off
            // maps to TransferOnConfirm.
            var transfer = ErrorReportingSettings.Mode == ErrorReportingMode.Automatic ? "TransferAutomatic" : "TransferOnConfirm";
            Add(ThinIcon.Shield, "Reports", "Own", transfer, "Reports");
        }
        if (PerformanceSettings.Mode == PerformanceMode.Send)
            Add(ThinIcon.Performance, "Performance", "Own", "TransferProcess", "Performance");
        if (PushNotificationService.Enabled)
            Add(
                ThinIcon.Bell,
                "Push",
                "Mixed",
                "TransferProcessStore",
                PushNotificationService.ShowMailDetails ? "PushDetailed" : "Push");
        if (_telegram)
            Add(ThinIcon.Telegram, "Telegram", "Mixed", "TransferProcessStore", "Telegram");
        return result;
    }

    /// <summary>
    /// Holds the text already returned by L.Get, so Render only lays it out.
    /// </summary>
    private sealed record Entry(ThinIcon Icon, string Title, string Location, string Operations, string Description);
}
