/*
 * Handles back navigation inside the settings area and the entry points into mail and cloud
 * settings. HandleSettingsBack closes the innermost visible overlay or sub-panel first, then moves
 * up from the current settings section. It returns true when it used the back action and false
 * when settings is not open. EnterMailSettings and OpenCloudConnectionsAsync record whether the
 * user came from the mail or documents tab, so back returns there instead of to the settings
 * directory. ResetSettingsScrollAsync scrolls a settings view to the origin without letting a
 * stalled scroll hold up the caller.
 */
using Microsoft.Maui.Controls;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
	private bool HandleSettingsBack()
	{
		// The folder menu is checked before MorePanel, so it is closed even when settings is not
		// open.
		if (FolderMenuPanel.IsVisible)
		{
			FolderMenuPanel.IsVisible = false;
			return true;
		}
		if (!MorePanel.IsVisible) return false;
		// Nested panels are checked from the most deeply stacked outward, and each branch hands
		// off to that panel's own back handler with an argument-less TappedEventArgs.
		if (_calendarConnectionsHost?.IsVisible == true) { _calendarConnectionsHost.Back(); return true; }
		if (AddAccountPanel.IsVisible) { OnAddAccountBackTapped(this, new(null)); return true; }
		if (AccountSettingsPanel.IsVisible) { OnAccountSettingsBackTapped(this, new(null)); return true; }
		if (AddMailRulePanel.IsVisible) { OnAddMailRuleBackTapped(this, new(null)); return true; }
		if (ManageMailRulePanel.IsVisible) { OnManageMailRuleBackTapped(this, new(null)); return true; }
		if (MailRulesPanel.IsVisible) { OnMailRulesBackTapped(this, new(null)); return true; }
		if (SettingsSelectOverlay.IsVisible) { SettingsSelectOverlay.IsVisible = false; return true; }
		// "mail-accounts" returns to the mail tab when it was entered from there, and otherwise to
		// the mail settings page.
		if (_settingsSection == "mail-accounts")
		{
			AccountsPanel.IsVisible = FolderMenuPanel.IsVisible = false;
			if (_mailSettingsFromMail) OnMailTabTapped(this, new(null));
			else _ = OpenSettingsSectionAsync("mail");
			return true;
		}
		if (_settingsSection == "cloud-connections")
		{
			_cloudConnections.IsVisible = false;
			if (_cloudSettingsFromDocuments) { OnDocumentsTabTapped(this, new(null)); DocumentLibrary.ShowClouds(); }
			else _ = OpenSettingsSectionAsync("documents");
			return true;
		}
		// A null section means the directory itself is showing, so back is not used here; "clouds"
		// goes up to documents, and any other section returns to the directory.
		if (_settingsSection is null) return false;
		if (_settingsSection == "clouds") _ = OpenSettingsSectionAsync("documents");
		else ShowSettingsDirectory();
		return true;
	}

	private void EnterMailSettings(string section)
	{
		// This is read before OnMoreTabTapped shows MorePanel, so false here means the user was
		// already in settings.
		_mailSettingsFromMail = !MorePanel.IsVisible;
		OnMoreTabTapped(this, new(null));
		_settingsSection = section;
		// Any "mail-" subsection highlights the mail entry in the directory; for example,
		// "mail-accounts" selects "mail".
		SettingsDirectory.Select(section.StartsWith("mail-", StringComparison.Ordinal) ? "mail" : section);
		// In the tablet layout the directory stays beside the detail and the back button is
		// hidden; in the phone layout it is the reverse.
		SettingsDirectory.IsVisible = UsesTabletSettingsLayout;
		_settingsBack.IsVisible = !UsesTabletSettingsLayout;
		SetSettingsTitle(section == "mail-accounts" ? L.Get("S1177") : L.Get("S1061"));
	}

	private async Task OpenCloudConnectionsAsync()
	{
		// This is captured before switching to the More tab, so HandleSettingsBack can later
		// return to the documents cloud list.
		_cloudSettingsFromDocuments = _isDocumentsOpen;
		OnMoreTabTapped(this, new(null));
		_settingsSection = "cloud-connections";
		SettingsDirectory.Select("clouds");
		SettingsDirectory.IsVisible = UsesTabletSettingsLayout;
		_settingsBack.IsVisible = !UsesTabletSettingsLayout;
		SetSettingsTitle(L.Get("S1176"));
		_cloudConnections.IsVisible = true;
		await _cloudConnections.RefreshAsync();
	}

	private static async Task ResetSettingsScrollAsync(ScrollView scroll)
	{
		// A view already at the origin is left alone.
		if (scroll.ScrollX == 0 && scroll.ScrollY == 0) return;
		// The scroll is waited on for at most one second, and a timeout or
		// InvalidOperationException is swallowed, so the caller carries on with the view
		// unscrolled.
		try { await scroll.ScrollToAsync(0, 0, false).WaitAsync(TimeSpan.FromSeconds(1)); }
		catch (TimeoutException) { }
		catch (InvalidOperationException) { }
	}
}
