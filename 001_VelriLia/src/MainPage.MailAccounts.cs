/*
 * Manages mail accounts from the page: adding an account after a server check, the per-account
 * settings panel with its download switches and history cleanup, deleting an account together with
 * all its stored data, and the all-accounts overview. The account whose panel is open lives in
 * _settingsProvider, which the switch handlers and deletion read. SelectProvider records
 * _selectedProviderKey, which OnConnectAccountClicked uses to build the new account. A successful
 * connect or delete refreshes the account rows and hands off to the sync and IDLE code.
 */
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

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
        // Created only once, so the two event handlers below are attached a single time however
        // often the overview is shown.
        if (_accountsOverview is null)
        {
            _accountsOverview = new MainPageViewModel();
            _accountsOverview.NavigateRequested += section =>
            {
                // Tab handlers are reused with an empty tap argument; any section not matched
                // below does nothing.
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
                // A mail account item opens that account's settings panel; any other item is
                // routed through the overview's own navigation command with its section.
                if (item is MailProviderSettings provider) OnAccountSettingsTapped(this, new TappedEventArgs(provider));
                else _accountsOverview.NavigateTocommand.Execute(section);
            };
            AccountsOverview.BindingContext = _accountsOverview;
        }
        // Runs on every show without being awaited, so the overview rescans the accounts each time
        // it appears.
        _ = _accountsOverview.ScanAccountsAsync();
    }

    private void OnDownloadAllToggled(object? sender, ToggledEventArgs e)
    {
        // The choice is stored per account under a key derived from the provider; with no open
        // account the toggle is not stored.
        if (_settingsProvider is { } provider) ProfileStorage.Set(DownloadAllStorageKey(provider), e.Value);
    }

    /// <summary>Switching body download on starts fetching the bodies of the cached headers.</summary>
    private async void OnDownloadBodiesToggled(object? sender, ToggledEventArgs e)
    {
        // Returns when the stored value already matches. This also covers the switch being set
        // from storage in OnAccountSettingsTapped, which would otherwise write the value again and
        // restart the prefetch.
        if (_settingsProvider is not { } provider || ProfileStorage.Get(DownloadBodiesStorageKey(provider), false) == e.Value) return;
        ProfileStorage.Set(DownloadBodiesStorageKey(provider), e.Value);
        // Prefetch starts only when the switch turns on and a non-empty password is stored;
        // turning it off only saves the setting.
        if (e.Value && await _credentialService.GetPasswordAsync(provider) is { Length: > 0 } password)
            StartMailBodyPrefetch(provider, provider.AccountEmail, password);
    }

    /// <summary>Keeps the newest 100 messages of each folder of the account and shows the new estimate.</summary>
    private async void OnClearHistoryClicked(object? sender, EventArgs e)
    {
        // Nothing runs without an open account or when the estimate counts 0 messages.
        if (_settingsProvider is not { } provider || _cleanupEstimate.MessageCount == 0) return;
        ClearHistoryButton.IsEnabled = false;
        try
        {
            // Applies to the whole account address, keeping the 100 newest messages per folder,
            // then redraws the selected folder from the trimmed cache.
            await _mailCacheService.KeepLatestMessagesAsync(provider.AccountEmail, 100);
            await ReloadSelectedFolderFromCacheAsync();
        }
        catch (Exception error) { ShowSettingsStatus((await ErrorLogService.LogAsync(error, "mail.cache.cleanup", provider.AccountEmail, false)).DisplayText, true); }
        // Sits outside the try, so the estimate is recomputed after a failed cleanup as well.
        await UpdateCleanupEstimateAsync(provider, provider.AccountEmail);
    }

    /// <summary>
    /// Starts marking without awaiting it; the handler returns at once.
    /// </summary>
    private void OnMarkAllReadTapped(object? sender, TappedEventArgs e) => MarkCurrentFolderReadAsync();

    /// <summary>How the account area presents the accounts: normally, or as an unreadable credential store.</summary>
    private enum MailAccountPresentationState { Ready, CredentialStoreUnreadable }

    /// <summary>Marks the provider the add form connects to and suggests an address of its domain.</summary>
    private void SelectProvider(MailProviderSettings provider)
    {
        _selectedProviderKey = provider.Key;
        // The chosen provider's card is fully opaque and every other card drops to 0.45 opacity.
        foreach (var card in ProviderList.Children.OfType<VisualElement>())
            card.Opacity = card.BindingContext is MailProviderSettings shown && shown.Key == provider.Key ? 1 : .45;
        AddAccountEmailEntry.Placeholder = "name@" + provider.ImapHost[(provider.ImapHost.IndexOf('.') + 1)..];
    }

    /// <summary>Checks the typed address and app password against the server, then stores the account and syncs it.</summary>
    private async void OnConnectAccountClicked(object? sender, EventArgs e)
    {
        var provider = MailProviders.Get(_selectedProviderKey);
        var email = AddAccountEmailEntry.Text?.Trim().ToLowerInvariant() ?? "";
        var password = AddAccountPasswordEntry.Text ?? "";
        AddAccountPanel.IsVisible = false;
        AccountsPanel.IsVisible = true;
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var parsed) || parsed.Address != email || password.Length == 0)
        {
            ShowConnectionStatus(L.Get("S0190"), true);
            return;
        }
        try
        {
            var account = provider with { AccountEmail = email };
            ShowConnectionStatus(L.Get("S1342"), false);
            // The folder listing serves as the credential check and gets 45 seconds; the password
            // is saved only after it succeeds, so a failed or timed-out login stores nothing.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await _mailOperationService.GetFoldersAsync(account, email, password, timeout.Token);
            await _credentialService.SaveAsync(account, email, password);
            MailAccountHealth.Saved(account, email, password, true);
            // Clears a disconnected mark left by an earlier deletion of the same account.
            _disconnectedAccounts.TryRemove(account.AccountId, out _);
            AddAccountEmailEntry.Text = AddAccountPasswordEntry.Text = "";
            await RefreshAccountRowsAsync();
            AccountConnectionStatus.IsVisible = false;
            // The first full sync, with folder discovery, and the IDLE start run off the UI thread
            // without being awaited; IDLE begins only after that sync returns.
            _ = Task.Run(async () =>
            {
                await SyncAllFoldersAsync(account, email, password, false, true);
                StartIdle(account, email, password);
            });
        }
        catch (Exception error)
        {
            var shown = await ErrorLogService.LogAsync(error, "mail.account.connect", null, false);
            ShowConnectionStatus(shown.DisplayText, true);
        }
    }

    private async void OnAccountSettingsTapped(object? sender, TappedEventArgs e)
    {
        // The account comes from the tap parameter, else from the tapped element's binding
        // context; anything else is ignored.
        if ((e.Parameter ?? (sender as BindableObject)?.BindingContext) is not MailProviderSettings provider) return;
        _settingsProvider = provider;
        AccountsList.IsVisible = false;
        AccountSettingsStatus.IsVisible = false;
        AccountSettingsPanel.IsVisible = true;
        DownloadAllSwitch.IsToggled = ProfileStorage.Get(DownloadAllStorageKey(provider), false);
        DownloadBodiesSwitch.IsToggled = ProfileStorage.Get(DownloadBodiesStorageKey(provider), false);
        // Prefers the address stored with the credentials and falls back to the provider's own
        // address.
        var email = await _credentialService.GetEmailAsync(provider) ?? provider.AccountEmail;
        await UpdateCleanupEstimateAsync(provider, email);
    }

    private void OnAccountSettingsBackTapped(object? sender, TappedEventArgs e)
    {
        _settingsProvider = null;
        AccountSettingsPanel.IsVisible = false;
        AccountsList.IsVisible = true;
    }

    /// <summary>Removes an account with its stored password, cached mail, queue and filters.</summary>
    private async void OnDeleteAccountTapped(object? sender, TappedEventArgs e)
    {
        // Falls back to the account whose settings panel is open, so the panel's delete button and
        // the compose page's remove request work without a tap parameter.
        if ((e.Parameter ?? (sender as BindableObject)?.BindingContext ?? _settingsProvider) is not MailProviderSettings provider) return;
        // Nothing is removed unless the user accepts the confirmation.
        if (!await AppDialogs.AlertAsync(this, L.Get("S1598"), provider.AccountEmail, L.Get("S1572"), L.Get("S0994"))) return;
        try
        {
            var email = provider.AccountEmail;
            // The account is marked disconnected before its IDLE session stops and its data is
            // removed.
            _disconnectedAccounts[provider.AccountId] = 0;
            await StopIdleAsync(provider);
            await _credentialService.RemoveAsync(provider);
            await _mailCacheService.DeleteAccountAsync(email);
            await _operationQueue.DeleteAccountAsync(email);
            await _mailAutomation.DeleteAccountAsync(email);
            MailFolderCatalog.Remove(email);
            MailAccountHealth.Forget(provider.AccountId);
            // Removes the account's rows from the bound inbox right away instead of waiting for a
            // reload.
            if (BindingContext is InboxViewModel inbox) inbox.RemoveAccountMessages(provider.ProviderName, email);
            // Closes the settings panel when it belongs to the deleted account, so
            // _settingsProvider no longer refers to it.
            if (_settingsProvider == provider) OnAccountSettingsBackTapped(this, new(null));
            await RefreshAccountRowsAsync();
            await UpdateFolderCountsAsync();
            RestartAccountIconAnimation();
        }
        catch (Exception error)
        {
            var shown = await ErrorLogService.LogAsync(error, "mail.account.delete", provider.AccountEmail, true);
            ShowSettingsStatus(shown.DisplayText, true);
        }
    }

    /// <summary>Shows the accounts in the folder menu, or the credential-repair state when the store cannot be read.</summary>
    private void SyncSpecialFolders(IEnumerable<MailProviderSettings> providers, MailAccountPresentationState accountState = default)
    {
        // Materialized once, because the count and the later rendering read the same accounts.
        var list = providers.ToArray();
        EmptyAccountsState.IsVisible = list.Length == 0;
        // An unreadable credential store shows a repair status but still renders whatever accounts
        // were passed in.
        if (accountState == MailAccountPresentationState.CredentialStoreUnreadable)
            ShowConnectionStatus(L.Get("S0131"), true);
        RenderFolderAccounts();
        UpdateFolderSelection();
    }
}
