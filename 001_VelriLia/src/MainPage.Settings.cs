/*
 * Routes a settings section id to its UI: ids with their own page open it either embedded beside
 * the directory in the tablet layout or as a modal page, while the other ids choose which built-in
 * setting groups are visible and refresh their values. ShowSettingsSection stores the id in
 * _settingsSection, and ShowSettingsDetail reads it back to reopen that section. Helpers load mail
 * diagnostics, toggle the memory group's enabled state and suggest a memory limit from the
 * hardware.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Platform;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// Runs as async void, so the catch at the end is where any failure while opening a section is
    /// logged and shown.
    /// </summary>
    async void ShowSettingsSection(string id)
    {
        try
        {
            // While any modal page is open, every request is ignored, so a second page cannot be
            // stacked on top.
            if (Navigation.ModalStack.Count > 0) return;
            if (id == "account")
            {
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, SettingsCatalog.Sections.First(s => s.Id == "account").Title, new CloudAccountPage());
                else await Navigation.PushModalAsync(CloudAccountService.Current.IsSignedIn || ProfileStorage.List().Count <= 1 ? new CloudAccountPage() : new AccountProfilesPage()); return;
            }
            if (id == "subscription")
            {
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, L.Get("SubscriptionTitle"), new SubscriptionSettingsPage());
                else await Navigation.PushModalAsync(new SubscriptionSettingsPage()); return;
            }
            if (id == "privacy")
            {
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, SettingsCatalog.Sections.First(s => s.Id == "privacy").Title, new PrivacySettingsPage());
                else await Navigation.PushModalAsync(new PrivacySettingsPage()); return;
            }
            if (id == "security")
            {
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, SettingsCatalog.Sections.First(s => s.Id == "security").Title, new SecuritySettingsPage());
                else await Navigation.PushModalAsync(new SecuritySettingsPage()); return;
            }
            if (id == "navigation")
            {
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, SettingsCatalog.Sections.First(s => s.Id == "navigation").Title, new BottomNavigationSettingsPage());
                else await Navigation.PushModalAsync(new BottomNavigationSettingsPage()); return;
            }
            if (id == "widgets")
            {
                if (UsesTabletSettingsLayout) await OpenWidgetSettingsEmbeddedAsync();
                else OpenWidgetSettings();
                return;
            }
            if (id == "assistant")
            {
                // The assistant section needs a signed-in account, because its page is built from
                // the account email.
                if (!CloudAccountService.Current.IsSignedIn)
                {
                    await AppDialogs.AlertAsync(this, L.Get("S0135"), L.Get("S0369"), L.Get("S1226"));
                    return;
                }
                var connections = new AssistantConnectionsPage(CloudAccountService.Current.Email);
                // Saved connections are applied whenever the page disappears, in both the embedded
                // and the modal case.
                connections.Disappearing += async (_, _) => await ApplyAssistantConnectionsAfterSave();
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, SettingsCatalog.Sections.First(s => s.Id == "assistant").Title, connections);
                else await Navigation.PushModalAsync(connections);
                return;
            }
            if (id == "help")
            {
                if (UsesTabletSettingsLayout) await OpenEmbeddedSettingsAsync(id, SettingsCatalog.Sections.First(s => s.Id == "help").Title, new HelpSettingsPage());
                else ShowHelp(); return;
            }
            // "clouds" has no catalog entry, so a section with a localized title is built for it;
            // other ids are matched case-insensitively, and an unknown id stops here.
            var section = id == "clouds" ? new SettingsSection("clouds", "", L.Get("S0897"), "") : SettingsCatalog.Sections.FirstOrDefault(section => string.Equals(section.Id, id, StringComparison.OrdinalIgnoreCase));
            if (section == null) return; // Defensive catalog miss: produce no UI side effects.
            // Marks notification settings as not ready and disables the group, so it cannot be
            // edited before the refresh below runs.
            if (id == "notifications") { _notificationSettingsReady = false; NotificationsSettingsGroup.IsEnabled = false; }
            // The selection overlay is hidden, and the new id is recorded before the content
            // switches.
            _settingsSection = id; SettingsDirectory.Select(id); SettingsSelectOverlay.IsVisible = false;
            // Section changes move content between regular column and full-width group.
            // Remove the former reusable card immediately so there is no transient overlap.
            CloseEmbeddedSettings();
            SetSettingsTitle(section.Title);
            // Phones get a back button and no directory; the tablet layout keeps the directory and
            // needs no back button.
            _settingsBack.IsVisible = !UsesTabletSettingsLayout; SettingsDirectory.IsVisible = UsesTabletSettingsLayout;
            // Diagnostics also shows MailDiagnosticsSettingsGroup, which InitializeSettingsDirectory
            // moves into DiagnosticsSettingsGroup.
            GeneralSettingsContent.IsVisible = id is "general" or "appearance" or "diagnostics" or "about";
            AppearanceSettingsGroup.IsVisible = id == "appearance";
            LanguageSettingsGroup.IsVisible = id == "general";
            StartupSettingsGroup.IsVisible = MemorySettingsGroup.IsVisible = id == "general";
            DiagnosticsSettingsGroup.IsVisible = id == "diagnostics"; AboutSettingsGroup.IsVisible = id == "about";
            GeneralMobileHint.IsVisible = id == "general" && DeviceInfo.Current.Platform != DevicePlatform.WinUI;
            MailSettingsContent.IsVisible = id is "mail" or "notifications";
            MailListSettingsGroup.IsVisible = MailStorageSettingsGroup.IsVisible = id == "mail";
            MailDiagnosticsSettingsGroup.IsVisible = id == "diagnostics"; NotificationsSettingsGroup.IsVisible = id == "notifications";
            CalendarSettingsContent.IsVisible = id == "calendar"; DocumentsSettingsContent.IsVisible = id is "documents" or "clouds";
            // The scroll reset is started without awaiting it, so the value refreshes below go on
            // at once.
            if (GeneralSettingsContent.IsVisible) { RefreshGeneralSettings(); _ = ResetSettingsScrollAsync(GeneralSettingsContent); }
            // Diagnostics shows the log path and also reloads mail diagnostics, because that group
            // is shown for this id.
            if (id == "diagnostics") { ErrorLogPathLabel.Text = ErrorLogService.LogPath; await RefreshMailDiagnosticsAsync(); }
            if (MailSettingsContent.IsVisible)
            {
                MailAntivirusValue.Text = MailAntivirusSettings.Label;
                CacheMaximumMegabytesEntry.Text = MailCacheSettings.MaximumMegabytes.ToString();
                CacheMaximumMessagesEntry.Text = MailCacheSettings.MaximumMessages.ToString(); ErrorLogPathLabel.Text = ErrorLogService.LogPath;
                // Notifications load their own settings; the mail section reloads diagnostics
                // instead.
                if (id == "notifications") await RefreshNotificationSettingsAsync();
                else await RefreshMailDiagnosticsAsync();
                _ = ResetSettingsScrollAsync(MailSettingsContent);
            }
            // The documents content shows either its cloud part or its regular part, depending on
            // whether the id is "clouds".
            if (DocumentsSettingsContent.IsVisible) { DocumentsSettingsContent.ShowSection(id == "clouds"); await DocumentsSettingsContent.RefreshAsync(); }
        }
        catch (Exception exception)
        {
            await ErrorLogService.LogAsync(exception, "settings.open-section");
            await AppDialogs.AlertAsync(this, L.Get("S0696"), L.Get("S0767"), L.Get("S0463"));
        }
    }

    private async Task RefreshMailDiagnosticsAsync()
    {
        // A loading failure does not propagate; it is logged, and the label shows the logged
        // entry's display text.
        try { await LoadMailDiagnosticsAsync(); }
        catch (Exception error) { MailDiagnosticsLabel.Text = (await ErrorLogService.LogAsync(error, "mail.diagnostics", null, false)).DisplayText; }
    }

    private void BeginPerformanceSettingsRefresh() => MemorySettingsGroup.IsEnabled = false;

    /// <summary>
    /// Clears the refresh flag and enables the memory group again, which undoes the disabling done
    /// at the start of a refresh.
    /// </summary>
    private void EndPerformanceSettingsRefresh()
    {
        _refreshingPerformanceSettings = false;
        MemorySettingsGroup.IsEnabled = true;
    }

    /// <summary>Reads the machine's memory and cores off the UI thread and suggests a memory limit from them.</summary>
    private async Task RefreshHardwareInfoAsync()
    {
        var (bytes, cores) = await Task.Run(() => (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Environment.ProcessorCount));
        // Suggests a quarter of the available memory in megabytes, kept within 256 and 16384. For
        // example, 8 GiB gives 8192 / 4 = 2048, 512 MiB gives 128 and is raised to 256, and 128
        // GiB gives 32768 and is lowered to 16384.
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
            // Returning to the directory first means the reopened section's modal page is pushed
            // over the directory rather than over an empty detail view.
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
}
