/*
 * Builds the four row lists of the main page's overview from several sources: the mail credential
 * store, the calendar and document cloud account lists, the signed-in cloud account and the mail
 * cache's sender suggestions. ScanAccountsAsync reads every source first and only then swaps all
 * four collections on the main thread, so a store that throws leaves the previous rows in place.
 * The commands raise NavigateRequested or AccountRequested with a section name and, for account
 * rows, the tapped payload. Logging out triggers a rescan so that the rows and the user reflect
 * the signed-out state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.ViewModels;

/// <summary>
/// The all-accounts overview of the main page: mail, calendar, cloud storage and contacts, read from
/// the stores that hold them. Taps are passed on through the events; the page decides where they go.
/// </summary>
public sealed class MainPageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Holds only the signed-in cloud email; it is empty while signed out.
    /// </summary>
    public sealed record User(string Email);
    /// <summary>One row of a section; payLoad is the account (or contact) the row stands for.</summary>
    public sealed record AccountRow(string Emoji, string Title, string Subtitle, object payLoad);

    private readonly MailCredentialService _credentials = new();
    private readonly MailCacheService _mailCache = new();
    /// <summary>
    /// A single slot, so only one scan reads the stores and fills the lists at a time.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    private User _currentUser = new("");
    private string _currentDriveName = "";

    public MainPageViewModel()
    {
        NavigateTocommand = new Command<string>(section =>
        {
            // The documents root leaves an open drive; every section is passed to the page.
            if (section == MainPage.ElratraClouds) CurrentDriveName = "";
            NavigateRequested?.Invoke(section);
        });
        // Settings uses the same navigation event under the fixed name settings.
        OpenAppSettingsCommand = new Command(() => NavigateRequested?.Invoke("settings"));
        LogoutCommand = new Command(async () =>
        {
            // The rescan waits for the logout, so the rebuilt lists no longer include the
            // signed-in cloud account.
            await CloudAccountService.Current.LogoutAsync();
            await ScanAccountsAsync();
        });
        // The section constant tells the page which kind of account the payload is.
        OpenMailAccountCommand = new Command<object>(item => AccountRequested?.Invoke(MainPage.ElratraMail, item));
        OpenCalendarAccountCommand = new Command<object>(item => AccountRequested?.Invoke(MainPage.ElratraCalendar, item));
        OpenContactAccountCommand = new Command<object>(item => AccountRequested?.Invoke(MainPage.ElratraContacts, item));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<string>? NavigateRequested;
    public event Action<string, object>? AccountRequested;

    public User CurrentUser { get => _currentUser; private set { _currentUser = value; OnPropertyChanged(); } }
    public string CurrentDriveName
    {
        get => _currentDriveName;
        // IsInsideDrive is derived from this value, so its change is raised here as well.
        set { _currentDriveName = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsInsideDrive)); }
    }
    public bool IsInsideDrive => CurrentDriveName.Length > 0;
    public ObservableCollection<AccountRow> MailAccountRows { get; } = [];
    public ObservableCollection<AccountRow> CalendarAccountRows { get; } = [];
    public ObservableCollection<AccountRow> CloudAccountRows { get; } = [];
    public ObservableCollection<AccountRow> ContactAccountRows { get; } = [];
    public ICommand NavigateTocommand { get; }
    public ICommand OpenAppSettingsCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand OpenMailAccountCommand { get; }
    public ICommand OpenCalendarAccountCommand { get; }
    public ICommand OpenContactAccountCommand { get; }

    /// <summary>Reads every account store again; overlapping calls wait for the running scan.</summary>
    public async Task ScanAccountsAsync()
    {
        await _scanGate.WaitAsync();
        // The gate is released in finally, so a store that throws does not block later scans.
        try
        {
            var mail = new List<AccountRow>();
            foreach (var provider in await _credentials.GetAccountsAsync())
                mail.Add(new(provider.Letter, provider.AccountEmail, provider.DisplayName, provider));
            var calendars = (await CalendarAccounts.ListAsync())
                .Select(a => new AccountRow(string.Concat(a.Label.Take(1)).ToUpperInvariant(), a.Label, a.Login, a)).ToList();
            var clouds = await DocumentCloudAccounts.ListAsync();
            // When signed in, the cloud account heads the cloud list, before the document cloud
            // accounts.
            if (CloudAccountService.Current.IsSignedIn) clouds.Insert(0, ElratraCloudClient.Account);
            var cloudRows = clouds.Select(a => new AccountRow(DocumentCloudClient.ProviderMark(a.Provider), a.Label,
                DocumentCloudClient.ProviderName(a.Provider), a)).ToList();
            // A blank sender name falls back to the address, which then shows as both title and
            // subtitle.
            var contacts = (await _mailCache.GetSenderSuggestionsAsync(null, 20))
                .Select(c => new AccountRow(string.Concat(c.SenderAddress.Take(1)).ToUpperInvariant(),
                    string.IsNullOrWhiteSpace(c.SenderName) ? c.SenderAddress : c.SenderName, c.SenderAddress, c)).ToList();
            // CurrentUser and the bound collections change only on the main thread, and only after
            // every source has been read.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                CurrentUser = new(CloudAccountService.Current.IsSignedIn ? CloudAccountService.Current.Email : "");
                Replace(MailAccountRows, mail);
                Replace(CalendarAccountRows, calendars);
                Replace(CloudAccountRows, cloudRows);
                Replace(ContactAccountRows, contacts);
            });
        }
        finally { _scanGate.Release(); }
    }

    private static void Replace(ObservableCollection<AccountRow> target, List<AccountRow> rows)
    {
        // Clearing and re-adding keeps the same collection instance the page is bound to.
        target.Clear();
        foreach (var row in rows) target.Add(row);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
