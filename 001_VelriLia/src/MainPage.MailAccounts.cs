using VelriLia.Services;
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage
{
    private MainPageViewModel? _accountsOverview;

    /// <summary>
    /// The all-accounts overview inside the accounts panel binds its own MainPageViewModel (the page
    /// binds the inbox); its taps lead to the sections and to a mail account's settings.
    /// </summary>
    private void ShowAccountsOverview()
    {
        if (_accountsOverview is null)
        {
            _accountsOverview = new MainPageViewModel();
            _accountsOverview.NavigateRequested += section =>
            {
                var empty = new TappedEventArgs(null);
                switch (section)
                {
                    case ElratraMail or ElratraContacts: OnMailTabTapped(this, empty); break;
                    case ElratraCalendar: OnCalendarTabTapped(this, empty); break;
                    case ElratraClouds: OnDocumentsTabTapped(this, empty); break;
                    case "settings": OnMoreTabTapped(this, empty); break;
                }
            };
            _accountsOverview.AccountRequested += (section, item) =>
            {
                if (item is MailProviderSettings provider) OnAccountSettingsTapped(this, new TappedEventArgs(provider));
                else _accountsOverview.NavigateTocommand.Execute(section);
            };
            AccountsOverview.BindingContext = _accountsOverview;
        }
        _ = _accountsOverview.ScanAccountsAsync();
    }

    private void OnDownloadAllToggled(object? sender, ToggledEventArgs e)
    {
        if (_settingsProvider is { } provider) ProfileStorage.Set(DownloadAllStorageKey(provider), e.Value);
    }

    /// <summary>Switching body download on starts fetching the bodies of the cached headers.</summary>
    private async void OnDownloadBodiesToggled(object? sender, ToggledEventArgs e)
    {
        if (_settingsProvider is not { } provider || ProfileStorage.Get(DownloadBodiesStorageKey(provider), false) == e.Value) return;
        ProfileStorage.Set(DownloadBodiesStorageKey(provider), e.Value);
        if (e.Value && await _credentialService.GetPasswordAsync(provider) is { Length: > 0 } password)
            StartMailBodyPrefetch(provider, provider.AccountEmail, password);
    }

    /// <summary>Keeps the newest 100 messages of each folder of the account and shows the new estimate.</summary>
    private async void OnClearHistoryClicked(object? sender, EventArgs e)
    {
        if (_settingsProvider is not { } provider || _cleanupEstimate.MessageCount == 0) return;
        ClearHistoryButton.IsEnabled = false;
        try
        {
            await _mailCacheService.KeepLatestMessagesAsync(provider.AccountEmail, 100);
            await ReloadSelectedFolderFromCacheAsync();
        }
        catch (Exception error) { ShowSettingsStatus((await ErrorLogService.LogAsync(error, "mail.cache.cleanup", provider.AccountEmail, false)).DisplayText, true); }
        await UpdateCleanupEstimateAsync(provider, provider.AccountEmail);
    }

    private void OnMarkAllReadTapped(object? sender, TappedEventArgs e) => MarkCurrentFolderReadAsync();
}
