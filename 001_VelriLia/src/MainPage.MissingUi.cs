using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    private Button _bulkAntivirus = null!;

    /// <summary>How the account area presents the accounts: normally, or as an unreadable credential store.</summary>
    private enum MailAccountPresentationState { Ready, CredentialStoreUnreadable }

    private Task<bool> AlertAsync(string title, string message, string accept, string cancel) => AppDialogs.AlertAsync(this, title, message, accept, cancel);
    private Task AlertAsync(string title, string message, string cancel) => AppDialogs.AlertAsync(this, title, message, cancel);
    private Task<string?> ActionSheetAsync(string title, string? cancel, string? destruction, params string?[] buttons) => AppDialogs.ActionSheetAsync(this, title, cancel, destruction, buttons);

    /// <summary>A long press on a message row toggles its bulk selection.</summary>
    private void OnMessageRowLoaded(object? sender, EventArgs e)
    {
        if (sender is Grid row) global::VelriLia.Behaviors.MailLongPress.Attach(row, () => ToggleBulkFromRow(row));
    }

    /// <summary>Identifies a message across accounts and folders for the bulk selection; one without a server uid (a demo message) by its id.</summary>
    private static string BulkKey(MailMessageSummary message)
        => $"{message.AccountEmail.Trim().ToLowerInvariant()}:{message.FolderId}:{(message.RemoteUid == 0 ? message.Id.ToString("N") : message.RemoteUid)}";

    /// <summary>Builds the bulk action bar: count, actions, cancel/undo, status and progress.</summary>
    private void InitializeBulkActions()
    {
        _bulkButtons.Children.Clear();
        _bulkButtons.Add(DocumentUi.IconButton(ThinIcon.RuleFolder, L.Get("S1088"), () => RunBulkAsync("move")));
        _bulkButtons.Add(DocumentUi.IconButton(ThinIcon.Delete, L.Get("S1598"), () => RunBulkAsync("delete")));
        _bulkButtons.Add(DocumentUi.IconButton(ThinIcon.Download, L.Get("S1502"), () => RunBulkAsync("export")));
        _bulkAntivirus = DocumentUi.Button(L.Get("AntivirusTitle"), () => RunBulkAsync("antivirus"));
        _bulkButtons.Add(_bulkAntivirus);
        _bulkCancel.Clicked += (_, _) =>
        {
            // While a run is busy the button cancels it; otherwise it dismisses the selection.
            if (_bulkBusy) _bulkCancellation?.Cancel();
            else ClearBulk();
        };
        _bulkUndo.Text = L.Get("S0230");
        _bulkUndo.Clicked += async (_, _) => await UndoBulkAsync();
        var header = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) }, ColumnSpacing = 8, Padding = new Thickness(12, 6) };
        header.Add(_bulkCount, 0, 0);
        header.Add(_bulkButtons, 1, 0);
        header.Add(_bulkUndo, 2, 0);
        header.Add(_bulkCancel, 3, 0);
        BulkActionsHost.Content = new VerticalStackLayout { Spacing = 4, Children = { header, _bulkStatus, _bulkProgress, _bulkCountdownBar } };
        // The status line shows only the result of a finished run.
        _bulkStatus.IsVisible = false;
        ReconcileBulk();
    }

    /// <summary>
    /// Adds a message to the bulk selection or removes it; with Shift held on desktop the range
    /// from the last toggled message is selected.
    /// </summary>
    private void ToggleBulk(MailMessageSummary message)
    {
        if (_bulkBusy || message.RemoteUid == 0) return;
        DismissBulkResult();
        var key = BulkKey(message);
        var messages = ((InboxViewModel)BindingContext).Messages;
        if (_bulkAnchorKey is not null && DeviceInfo.Platform == DevicePlatform.WinUI && IsBulkShiftDown())
        {
            var anchor = messages.Select((m, index) => (m, index)).FirstOrDefault(x => BulkKey(x.m) == _bulkAnchorKey);
            var target = messages.IndexOf(message);
            if (anchor.m is not null && target >= 0)
                foreach (var item in messages.Skip(Math.Min(anchor.index, target)).Take(Math.Abs(anchor.index - target) + 1).Where(m => m.RemoteUid != 0))
                    _bulkSelection[BulkKey(item)] = item;
        }
        else if (!_bulkSelection.Remove(key)) _bulkSelection[key] = message;
        _bulkAnchorKey = key;
        ReconcileBulk();
    }

    /// <summary>The row's avatar toggles its message in the bulk selection.</summary>
    private void OnBulkAvatarTapped(object? sender, EventArgs e)
    {
        if (sender is BindableObject { BindingContext: MailMessageSummary message }) ToggleBulk(message);
    }

    /// <summary>The antivirus action needs a signed-in account; under maximum privacy pressing it is refused.</summary>
    private void RefreshAntivirusAvailability()
    {
        if (_bulkAntivirus is null) return;
        _bulkAntivirus.IsVisible = CloudAccountService.Current.IsSignedIn && MailAntivirusSettings.Mode != MailAntivirusMode.Off;
        // The rows' shield slot shows while the antivirus may scan.
        if (BindingContext is InboxViewModel inbox)
            foreach (var message in inbox.Messages) message.ShowAntivirusIndicator = _bulkAntivirus.IsVisible && !PrivacyPreferences.Maximum;
    }

    /// <summary>Counts the unread messages that notifications cover and shows them on the mail badge.</summary>
    private async Task RefreshNotificationBadgeAsync()
    {
        try
        {
            var settings = MailNotificationSettings.Load();
            var senders = settings.Senders.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var accounts = (await _credentialService.GetAccountsAsync()).Select(a => a.AccountEmail).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var rules = settings.Mode == MailNotificationMode.Folders
                ? (await _mailRuleService.GetRulesAsync()).Where(r => r.AccountEmail is null || accounts.Contains(r.AccountEmail)).ToList()
                : new List<MailRoutingRule>();
            var matched = (await _mailCacheService.GetRuleUnreadGroupsAsync(rules))
                .ToDictionary(g => (g.AccountEmail, g.FolderId, g.SenderAddress), g => g.MessageCount);
            var count = (await _mailCacheService.GetUnreadNotificationGroupsAsync())
                .Where(g => accounts.Contains(g.AccountEmail))
                .Sum(g => CountNotifiedMessages(settings, senders, matched, g));
            await MainThread.InvokeOnMainThreadAsync(() => DocumentLibrary.UpdateMailBadge(count));
        }
        catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.notification-badge", null, false); }
    }

    /// <summary>Marks the provider the add form connects to and suggests an address of its domain.</summary>
    private void SelectProvider(MailProviderSettings provider)
    {
        _selectedProviderKey = provider.Key;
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
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await _mailOperationService.GetFoldersAsync(account, email, password, timeout.Token);
            await _credentialService.SaveAsync(account, email, password);
            MailAccountHealth.Saved(account, email, password, true);
            _disconnectedAccounts.TryRemove(account.AccountId, out _);
            AddAccountEmailEntry.Text = AddAccountPasswordEntry.Text = "";
            await RefreshAccountRowsAsync();
            AccountConnectionStatus.IsVisible = false;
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
        if ((e.Parameter ?? (sender as BindableObject)?.BindingContext) is not MailProviderSettings provider) return;
        _settingsProvider = provider;
        AccountsList.IsVisible = false;
        AccountSettingsStatus.IsVisible = false;
        AccountSettingsPanel.IsVisible = true;
        DownloadAllSwitch.IsToggled = ProfileStorage.Get(DownloadAllStorageKey(provider), false);
        DownloadBodiesSwitch.IsToggled = ProfileStorage.Get(DownloadBodiesStorageKey(provider), false);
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
        if ((e.Parameter ?? (sender as BindableObject)?.BindingContext ?? _settingsProvider) is not MailProviderSettings provider) return;
        if (!await AppDialogs.AlertAsync(this, L.Get("S1598"), provider.AccountEmail, L.Get("S1572"), L.Get("S0994"))) return;
        try
        {
            var email = provider.AccountEmail;
            _disconnectedAccounts[provider.AccountId] = 0;
            await StopIdleAsync(provider);
            await _credentialService.RemoveAsync(provider);
            await _mailCacheService.DeleteAccountAsync(email);
            await _operationQueue.DeleteAccountAsync(email);
            await _mailAutomation.DeleteAccountAsync(email);
            MailFolderCatalog.Remove(email);
            MailAccountHealth.Forget(provider.AccountId);
            if (BindingContext is InboxViewModel inbox) inbox.RemoveAccountMessages(provider.ProviderName, email);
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
        var list = providers.ToArray();
        EmptyAccountsState.IsVisible = list.Length == 0;
        if (accountState == MailAccountPresentationState.CredentialStoreUnreadable)
            ShowConnectionStatus(L.Get("S0131"), true);
        RenderFolderAccounts();
        UpdateFolderSelection();
    }

    /// <summary>Opens files given on the command line as documents.</summary>
    private async Task HandleStartupArgumentsAsync(IReadOnlyList<string> arguments)
    {
        foreach (var path in arguments.Where(File.Exists))
        {
            try
            {
                var full = Path.GetFullPath(path);
                await OpenDocumentAsync(Path.GetFileName(full), async token =>
                {
                    await using var input = File.OpenRead(full);
                    return await DocumentService.Store.ImportAsync(input, new RecentDocument { Name = Path.GetFileName(full), DevicePath = full }, token);
                });
            }
            catch (Exception error) { await ErrorLogService.LogAsync(error, "startup.arguments", null, true); }
        }
    }

    private async Task RefreshMailDiagnosticsAsync()
    {
        try { await LoadMailDiagnosticsAsync(); }
        catch (Exception error) { MailDiagnosticsLabel.Text = (await ErrorLogService.LogAsync(error, "mail.diagnostics", null, false)).DisplayText; }
    }

    /// <summary>Fills the notification section from the stored settings; its controls stay off until then.</summary>
    private async Task RefreshNotificationSettingsAsync()
    {
        _refreshingNotificationSettings = true;
        try
        {
            var settings = MailNotificationSettings.Load();
            ApplyNotificationSettings(settings);
            NotificationFoldersList.Children.Clear();
            foreach (var id in MailFolderIds.All) AddNotificationFolder(id, MailFolderIds.GetDisplayName(id), settings);
            foreach (var folder in await _mailRuleService.GetFoldersAsync())
                AddNotificationFolder(MailNotificationSettings.LocalFolderKey(folder.Id), folder.Name, settings);
            RefreshNotificationSenders();
            RefreshManagedFolderNotification();
        }
        finally
        {
            _refreshingNotificationSettings = false;
            _notificationSettingsReady = true;
            NotificationsSettingsGroup.IsEnabled = true;
        }
    }

    private void BeginPerformanceSettingsRefresh() => MemorySettingsGroup.IsEnabled = false;

    private void EndPerformanceSettingsRefresh()
    {
        _refreshingPerformanceSettings = false;
        MemorySettingsGroup.IsEnabled = true;
    }

    /// <summary>Reads the machine's memory and cores off the UI thread and suggests a memory limit from them.</summary>
    private async Task RefreshHardwareInfoAsync()
    {
        var (bytes, cores) = await Task.Run(() => (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Environment.ProcessorCount));
        var suggested = Math.Clamp(bytes / (1024 * 1024) / 4, 256, 16384);
        MemoryLimitEntry.Placeholder = suggested.ToString(L.Culture);
        PerformanceValue.Text = PerformanceSettings.Label + " · " + cores.ToString(L.Culture);
    }

    /// <summary>On phones the detail replaces the settings directory; tablets keep both.</summary>
    private void ShowSettingsDetail()
    {
        // A section that opens as its own page on phones leaves the directory behind it.
        if (!UsesTabletSettingsLayout && _settingsSection is "account" or "subscription" or "privacy" or "security" or "navigation" or "widgets" or "assistant")
        {
            var id = _settingsSection;
            ShowSettingsDirectory();
            ShowSettingsSection(id);
            return;
        }
        SettingsContent.IsVisible = true;
        SettingsDirectory.IsVisible = UsesTabletSettingsLayout;
        SetSettingsHeaderVisible(true);
        // The section's own groups, or its page, are shown by the catalog's section switch.
        if (_settingsSection is not null) ShowSettingsSection(_settingsSection);
    }

    /// <summary>New assistant connections take effect for the next request.</summary>
    private Task ApplyAssistantConnectionsAfterSave()
    {
        _assistantClient = new AssistantClient();
        if (_isAssistantOpen && _assistantCancellation is null) AssistantChat.Busy(false);
        return Task.CompletedTask;
    }

    /// <summary>Sizes the error banner to the page, as the services grid changes.</summary>
    private void BindServicesToGrid() => PositionErrorBanner();

    private async Task StartBackendSearchAsync() => await ApplySearchAsync();

    private void HideSearchResult()
    {
        if (BindingContext is InboxViewModel inbox) inbox.ClearSearch();
        SearchStatus.IsVisible = SearchStatusLabel.IsVisible = false;
    }

    /// <summary>Edits one parameter of an assistant plan before it is confirmed.</summary>
    private async Task EditAssistantParameterAsync(AssistantRequestCard card, string key, string owner)
    {
        if (card.IsLocked || card.Plan is not { } plan || _assistantEditing || _assistantCancellation is not null) return;
        _assistantEditing = true;
        try
        {
            var choices = AssistantParameters.Choices(key, plan.Command);
            var value = choices.Length > 0
                ? await AppDialogs.ActionSheetAsync(this, AssistantParameters.Label(key), L.Get("S0994"), null, choices)
                : await AppDialogs.PromptAsync(this, AssistantParameters.Label(key), AssistantParameters.Description(key, plan.Command),
                    initialValue: plan.Get(key) ?? (plan.Parameters.ValueKind == JsonValueKind.Object && plan.Parameters.TryGetProperty(key, out var old) ? old.ToString() : ""));
            if (value is null || value == L.Get("S0994") || !IsAssistantRequestCurrent(_assistantGeneration, owner)) return;
            var parameters = plan.Parameters.ValueKind == JsonValueKind.Object ? JsonNode.Parse(plan.Parameters.GetRawText())!.AsObject() : new JsonObject();
            parameters[key] = AssistantParameters.IsNumber(key) && int.TryParse(value, out var number) ? JsonValue.Create(number)
                : AssistantParameters.IsBoolean(key) && bool.TryParse(value, out var flag) ? JsonValue.Create(flag)
                : AssistantParameters.IsWords(key) ? new JsonArray(value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(w => (JsonNode?)JsonValue.Create(w)).ToArray())
                : JsonValue.Create(value.Trim());
            plan.Parameters = JsonDocument.Parse(parameters.ToJsonString()).RootElement.Clone();
            card.SetPlan(plan);
        }
        finally { _assistantEditing = false; }
    }

    /// <summary>Runs a finished card's plan again to show its results, or opens the entry it created.</summary>
    private async Task ReopenAssistantResultsAsync(AssistantRequestCard card, string owner)
    {
        if (card.Plan is not { } plan || _assistantCancellation is not null || !_isAssistantOpen
            || !CloudAccountService.Current.IsSignedIn || owner != CloudAccountService.Current.Email) return;
        // A created task or note opens in the calendar; an entry deleted since fails the open.
        if (card.CreationCompleted)
        {
            OnCalendarEntryTapped(this, new TappedEventArgs(await _calendarService.FindAssistantCreatedAsync(plan.RequestId, CancellationToken.None) ?? throw new InvalidOperationException()));
            return;
        }
        var generation = ++_assistantGeneration;
        try { await ExecuteAssistantPlanAsync(plan, CancellationToken.None, owner, generation, card); }
        catch (Exception ex) { card.SetStatus(ex is InvalidOperationException ? ex.Message : L.Get("S0778")); }
    }
}
