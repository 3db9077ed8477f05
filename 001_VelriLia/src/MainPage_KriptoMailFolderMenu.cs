/*
 * Drives the mail page's folder menu counts, the mail rule screens, sender address suggestions,
 * local and server search, and the add-account screen. Screens are switched by toggling panel
 * IsVisible flags. State is shared through fields: _managedMailFolderId and _managedMailFolderName
 * pick the folder whose rules are managed, _editingMailRuleId tells an edit from a new rule,
 * _returnToManagedRule picks where Back and Save go, and _searchCancellation marks the newest
 * search. After rules change, handlers refresh in a fixed order: rules list, then folder menu,
 * then the open folder.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
 /// <summary>
 /// True only while the mail panel is shown and neither the home dashboard nor the assistant covers
 /// it.
 /// </summary>
 bool IsMailListVisible => MailPanel.IsVisible && !HomeDashboard.IsVisible && !_isAssistantOpen;

 /// <summary>
 /// Runs on the main thread. It reads inbox, sent and spam counts, then counts each custom folder
 /// by applying that folder's view rules to the cached inbox. Labels and the list are only touched
 /// when the folder menu is showing.
 /// </summary>
 Task RefreshLocalFolderMenuAsync(bool refreshBadge = true)
 {
 return MainThread.InvokeOnMainThreadAsync(async () =>
 {
 var inboxCount = await _mailCacheService.GetFolderMessageCountAsync("inbox");
 var sentCount = await _mailCacheService.GetFolderMessageCountAsync("sent");
 var spamCount = await _mailCacheService.GetFolderMessageCountAsync("spam");
 var folders = (await _mailRuleService.GetFoldersAsync()).ToList();
 var selectedBackground = ThemeService.SelectionBackground.ToArgbHex();
 foreach (var folder in folders)
 {
 var rules = await _mailRuleService.GetFolderViewRulesAsync(folder.Id);
 var count = await _mailCacheService.GetInboxMessageCountFromRulesAsync(rules);
 // Zero gives an empty string so the row shows no number; other counts use N0 grouping, e.g. 1234
 // becomes "1,234" under an English culture.
 folder.CountText = count == 0 ? "" : count.ToString("N0");
 folder.RowBackground = _selectedLocalFolderId == folder.Id ? selectedBackground : "Transparent";
 }
 // && binds before ||, so this returns when the folder menu is hidden, or when neither the mail
 // list nor the More panel is visible. The folder objects have already been updated at that point.
 if (!IsMailListVisible && !MorePanel.IsVisible || !FolderMenuPanel.IsVisible) return;
 InboxFolderCountLabel.Text = inboxCount.ToString("N0");
 SentFolderCountLabel.Text = sentCount.ToString("N0");
 SpamFolderCountLabel.Text = spamCount.ToString("N0");
 // Serializes only the fields the rows show. An unchanged snapshot skips re-binding, so the list
 // is not rebuilt when nothing changed. The snapshot is stored only after a successful bind.
 var snapshot = JsonSerializer.Serialize(folders.Select(f => new { f.Id, f.Name, f.CountText, f.RowBackground }));
 if (snapshot == _folderMenuSnapshot) return;
 BindableLayout.SetItemsSource(LocalFoldersList, folders);
 RefreshLocalFolderColors();
 _folderMenuSnapshot = snapshot;
 });
 }

 /// <summary>
 /// Same steps as RefreshLocalFolderMenuAsync without the main-thread hop. It writes labels
 /// directly, so callers must already be on the UI thread.
 /// </summary>
 async Task RefreshLocalFolderMenuCoreAsync()
 {
 var inboxCount = await _mailCacheService.GetFolderMessageCountAsync("inbox");
 var sentCount = await _mailCacheService.GetFolderMessageCountAsync("sent");
 var spamCount = await _mailCacheService.GetFolderMessageCountAsync("spam");
 var folders = (await _mailRuleService.GetFoldersAsync()).ToList();
 var selectedBackground = ThemeService.SelectionBackground.ToArgbHex();
 foreach (var folder in folders)
 {
 var rules = await _mailRuleService.GetFolderViewRulesAsync(folder.Id);
 var count = await _mailCacheService.GetInboxMessageCountFromRulesAsync(rules);
 folder.CountText = count == 0 ? "" : count.ToString("N0");
 folder.RowBackground = _selectedLocalFolderId == folder.Id ? selectedBackground : "Transparent";
 }
 if (!IsMailListVisible && !MorePanel.IsVisible || !FolderMenuPanel.IsVisible) return;
 InboxFolderCountLabel.Text = inboxCount.ToString("N0");
 SentFolderCountLabel.Text = sentCount.ToString("N0");
 SpamFolderCountLabel.Text = spamCount.ToString("N0");
 var snapshot = JsonSerializer.Serialize(folders.Select(f => new { f.Id, f.Name, f.CountText, f.RowBackground }));
 if (snapshot == _folderMenuSnapshot) return;
 BindableLayout.SetItemsSource(LocalFoldersList, folders);
 RefreshLocalFolderColors();
 _folderMenuSnapshot = snapshot;
 }

 Task RefreshVisibleRuleFolderAsync()
 {
 return MainThread.InvokeOnMainThreadAsync(async () =>
 {
 // Saving a rule reassigns cached messages. A visible custom-folder list must reload with
 // the current virtualization window; otherwise it keeps pointing at stale cache rows.
 if (IsMailListVisible && _selectedLocalFolderId is not null)
 await LoadMailWindowAsync(preserveWindow: false);
 });
 }

 /// <summary>
 /// Remembers whether the rules screen was opened from the folder menu, so Back can return there.
 /// </summary>
 async void OnMailRulesClicked(object? sender, EventArgs e)
 {
 _rulesSettingsFromFolders = FolderMenuPanel.IsVisible;
 EnterMailSettings("mail-rules");
 MailRulesPanel.IsVisible = true;
 await RefreshMailRulesAsync();
}

 async void OnMailRulesBackTapped(object? sender, TappedEventArgs e)
 {
 MailRulesPanel.IsVisible = false;
 if (_rulesSettingsFromFolders)
 {
  // Reopen the folder surface explicitly so Back returns to the folders instead of
  // leaving the user at the mail-settings menu.
  await OpenMailTabAsync(resetToInbox: false);
  // Reuses the folder-menu tap handler with an empty parameter to show the folder surface again.
  OnFolderMenuTapped(this, new TappedEventArgs(null));
}
else
  await OpenSettingsSectionAsync("mail");
}

 /// <summary>
 /// The disabled Save button guards against a second submit while a save runs. A missing managed
 /// folder throws InvalidOperationException; messages of that type are shown as-is, and other
 /// errors get a generic text. The finally block re-enables the button even after the catch
 /// returns. The form is only reset on success.
 /// </summary>
 async void OnAddMailRuleClicked(object? sender, EventArgs e)
 {
 var senderText = RuleSenderEntry.Text?.Trim() ?? "";
 var folder = RuleFolderEntry.Text?.Trim() ?? "";
 if (!SaveMailRuleButton.IsEnabled) return;
 SaveMailRuleButton.IsEnabled = false;
 try
 {
  if (_managedMailFolderId is null)
   throw new InvalidOperationException(L.Get("S1441"));
  await _mailRuleService.SaveConditionsAsync(
   _editingMailRuleId,
   folder,
   new MailRoutingRule
   {
    SenderAddress = senderText,
    SenderDomain = RuleDomainEntry.Text ?? "",
    SubjectContains = RuleSubjectEntry.Text ?? "",
    BodyContains = RuleBodyEntry.Text ?? "",
    AttachmentMode = _ruleAttachmentMode
   },
   _managedMailFolderId.Value);
 }
 catch (Exception ex)
 {
  MailRuleStatusLabel.Text = ex is InvalidOperationException ? ex.Message : L.Get("S0822");
  MailRuleStatusLabel.IsVisible = true;
  return;
 }
 finally { SaveMailRuleButton.IsEnabled = true; }
 // The flag is true only while the entry is changed from code, then cleared at once.
 _selectingSenderSuggestion = true;
 RuleSenderEntry.Text = "";
 _selectingSenderSuggestion = false;
 SenderSuggestionsList.IsVisible = false;
 RuleFolderEntry.Text = "";
 RuleFolderEntry.IsReadOnly = false;
 MailRuleStatusLabel.IsVisible = false;
 await RefreshMailRulesAsync();
 await RefreshLocalFolderMenuAsync();
 // The open custom folder is reloaded because a saved rule can move messages into or out of it.
 if (_selectedLocalFolderId is not null) await RefreshSelectedLocalFolderAsync();
 // Cleared after the refreshes so the next use of the form starts as a new rule.
 _editingMailRuleId = null;
 AddMailRulePanel.IsVisible = false;
 // Goes back to the managing screen when the form was opened from there; otherwise to the rules
 // list.
 if (_returnToManagedRule && _managedMailFolderId is not null)
 {
  ManageMailRulePanel.IsVisible = true;
  await RefreshManagedRuleAsync();
 }
 else
  MailRulesPanel.IsVisible = true;
 }

 /// <summary>
 /// _creatingRuleFolder blocks a second prompt while one is open. A null name means the prompt was
 /// cancelled. A new folder is opened straight in the managing screen, after the rules list is
 /// refreshed.
 /// </summary>
 async void OnCreateRuleFolderClicked(object? sender, EventArgs e)
 {
 if (_creatingRuleFolder) return;
 _creatingRuleFolder = true;
 try
 {
  var name = await AppDialogs.PromptAsync(
   this,
   L.Get("S1480"),
   L.Get("S0554"),
   L.Get("S1476"),
   L.Get("S0994"),
   L.Get("S0691"),
   100);
  if (name is null) return;
  var folder = await _mailRuleService.CreateFolderAsync(name);
  // Refresh the rule list before switching panels.
  await RefreshMailRulesAsync();
  _managedMailFolderId = folder.Id;
  _managedMailFolderName = folder.Name;
  ManagedRuleFolderNameLabel.Text = folder.Name;
  MailRulesPanel.IsVisible = false;
  ManageMailRulePanel.IsVisible = true;
  await RefreshManagedRuleAsync();
 }
 catch (Exception ex)
 {
  await AppDialogs.AlertAsync(
   this,
   L.Get("S1480"),
   ex is InvalidOperationException ? ex.Message : L.Get("S0809"),
   L.Get("S0463"));
 }
 finally { _creatingRuleFolder = false; }
 }
 /// <summary>
 /// Cancels any pending suggestion lookup so late results don't reopen the list after leaving the
 /// form.
 /// </summary>
 void OnAddMailRuleBackTapped(object? sender, TappedEventArgs e)
 {
  _senderSuggestionCancellation?.Cancel();
  SenderSuggestionsList.IsVisible = false;
  AddMailRulePanel.IsVisible = false;
  if (_returnToManagedRule) ManageMailRulePanel.IsVisible = true;
  else MailRulesPanel.IsVisible = true;
}
 /// <summary>
 /// Fills the form from the tapped rule. The folder entry is read-only, so editing changes
 /// conditions but not the target folder.
 /// </summary>
 void OnEditMailRuleTapped(object? sender, TappedEventArgs e)
 {
  if (e.Parameter is not MailRoutingRule rule) return;
  SetRuleConditions(rule);
  _editingMailRuleId = rule.Id;
  _returnToManagedRule = true;
  AddMailRuleTitleLabel.Text = L.Get("S0695");
  SaveMailRuleButton.Text = L.Get("S1491");
  _selectingSenderSuggestion = true;
  RuleSenderEntry.Text = rule.SenderAddress;
  _selectingSenderSuggestion = false;
  RuleFolderEntry.Text = rule.FolderName;
  RuleFolderEntry.IsReadOnly = true;
  MailRuleStatusLabel.IsVisible = false;
  SenderSuggestionsList.IsVisible = false;
  ManageMailRulePanel.IsVisible = false;
  AddMailRulePanel.IsVisible = true;
 }
 /// <summary>
 /// After deletion the open folder is reloaded only if it was the deleted rule's folder, and the
 /// managing screen only if it is showing.
 /// </summary>
 async void OnDeleteMailRuleTapped(object? sender, TappedEventArgs e)
 {
  if (e.Parameter is not MailRoutingRule rule) return;
  var confirmed = await AppDialogs.AlertAsync(
   this,
   L.Get("S1605"),
   rule.ConditionText,
   L.Get("S1572"),
   L.Get("S0994"));
  if (!confirmed) return;
  await _mailRuleService.DeleteRuleAsync(rule.Id);
  await RefreshMailRulesAsync();
  await RefreshLocalFolderMenuAsync();
  if (_selectedLocalFolderId == rule.FolderId) await RefreshSelectedLocalFolderAsync();
  if (ManageMailRulePanel.IsVisible) await RefreshManagedRuleAsync();
 }
 /// <summary>
 /// ToLookup groups rules by FolderId; a folder with no rules gets an empty list, and rules whose
 /// FolderId matches no folder are not shown. The empty label shows only with no folders and no
 /// automation rules, so a folder without rules still hides it.
 /// </summary>
 async Task RefreshMailRulesAsync()
 {
  var folders = await _mailRuleService.GetFoldersAsync();
  var rules = (await _mailRuleService.GetRulesAsync()).ToLookup(r => r.FolderId);
  var groups = folders.Select(folder => new MailRuleGroup
  {
   FolderId = folder.Id,
   FolderName = folder.Name,
   Rules = rules[folder.Id].ToList()
  }).ToList();
  BindableLayout.SetItemsSource(MailRulesList, groups);
  var automationCount = await RefreshAutomationRulesAsync();
  EmptyMailRulesLabel.IsVisible = groups.Count == 0 && automationCount == 0;
 }

 async void OnManageRuleGroupTapped(object? sender, TappedEventArgs e)
 {
  if (e.Parameter is not MailRuleGroup group) return;
  _managedMailFolderId = group.FolderId;
  _managedMailFolderName = group.FolderName;
  ManagedRuleFolderNameLabel.Text = group.FolderName;
  MailRulesPanel.IsVisible = false;
  ManageMailRulePanel.IsVisible = true;
  await RefreshManagedRuleAsync();
 }
 async Task RefreshManagedRuleAsync()
 {
  // Nothing to show when no folder is being managed.
  if (_managedMailFolderId is null) return;
  RefreshManagedFolderNotification();
  // The management screen must show every condition belonging to the selected source, not
  // only the old pattern-only rules. Address terms remain editable there by tapping one.
  var rules = await _mailRuleService.GetRulesForFolderAsync(_managedMailFolderId.Value, patternOnly: false);
  BindableLayout.SetItemsSource(ManagedRuleAddressesList, rules);
  EmptyManagedRuleAddressesLabel.IsVisible = rules.Count == 0;
 }

 void OnManageMailRuleBackTapped(object? sender, TappedEventArgs e)
 {
  ManageMailRulePanel.IsVisible = false;
  MailRulesPanel.IsVisible = true;
 }
 /// <summary>
 /// Opens the form as a new rule for the managed folder, with the folder name fixed.
 /// </summary>
 void OnAddAddressToManagedRuleClicked(object? sender, EventArgs e)
 {
  if (_managedMailFolderId is null) return;
  SetRuleConditions(null);
  _editingMailRuleId = null;
  _returnToManagedRule = true;
  AddMailRuleTitleLabel.Text = L.Get("S0887");
  SaveMailRuleButton.Text = L.Get("S0392");
  _selectingSenderSuggestion = true;
  RuleSenderEntry.Text = "";
  _selectingSenderSuggestion = false;
  RuleFolderEntry.Text = _managedMailFolderName;
  RuleFolderEntry.IsReadOnly = true;
  MailRuleStatusLabel.IsVisible = false;
  SenderSuggestionsList.IsVisible = false;
  ManageMailRulePanel.IsVisible = false;
  AddMailRulePanel.IsVisible = true;
 }
 /// <summary>
 /// After the user confirms, deletes the managed folder and turns off its notification setting. If
 /// that folder was open, the view falls back to the inbox and reloads from cache before the
 /// managing state is cleared.
 /// </summary>
 async void OnDeleteManagedRuleClicked(object? sender, EventArgs e)
 {
  if (_managedMailFolderId is null) return;
  var confirmed = await AppDialogs.AlertAsync(
   this,
   L.Get("S1597"),
   L.F("S1046", _managedMailFolderName),
   L.Get("S1572"),
   L.Get("S0994"));
  if (!confirmed) return;
  var deletedFolderId = _managedMailFolderId.Value;
  await _mailRuleService.DeleteFolderAsync(deletedFolderId);
  MailNotificationSettings.SetFolder(
   MailNotificationSettings.LocalFolderKey(deletedFolderId),
   false);
  if (_selectedLocalFolderId == deletedFolderId)
  {
   _selectedLocalFolderId = null;
   _selectedFolderId = "inbox";
   CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName("inbox");
   (BindingContext as VelriLia.ViewModels.InboxViewModel)?.SetFolder("inbox");
   await ReloadSelectedFolderFromCacheAsync();
  }
  _managedMailFolderId = null;
  _managedMailFolderName = "";
  ManageMailRulePanel.IsVisible = false;
  MailRulesPanel.IsVisible = true;
  await RefreshMailRulesAsync();
  await RefreshLocalFolderMenuAsync();
 }

/// <summary>
/// Asks for at most 8 suggestions. Cancellation is checked after the query, so results for an older
/// prefix don't replace newer ones.
/// </summary>
async Task LoadSenderSuggestionsAsync(string prefix, CancellationToken cancellationToken = default)
 {
  var suggestions = await _mailCacheService.GetSenderSuggestionsAsync(prefix, 8);
  cancellationToken.ThrowIfCancellationRequested();
  BindableLayout.SetItemsSource(SenderSuggestionsList, suggestions);
  SenderSuggestionsList.IsVisible = suggestions.Count > 0;
 }

 void OnSenderSuggestionTapped(object? sender, TappedEventArgs e)
 {
  if (e.Parameter is not MailAddressSuggestion suggestion) return;
  _senderSuggestionCancellation?.Cancel();
  _selectingSenderSuggestion = true;
  var text = RuleSenderEntry.Text ?? "";
  var separatorIndex = text.LastIndexOfAny(new[] { ',', ';', '\r', '\n' });
  // Replace only the token being edited.
  RuleSenderEntry.Text = text[..(separatorIndex + 1)] + (separatorIndex >= 0 ? " " : "") + suggestion.SenderAddress + ", ";
  _selectingSenderSuggestion = false;
  SenderSuggestionsList.IsVisible = false;
  RuleSenderEntry.Focus();
 }

/// <summary>
/// Focus is dispatched so it runs after the search header has become visible.
/// </summary>
void OnSearchIconTapped(object? sender, TappedEventArgs e)
 {
  CloseMessageDetail();
 InboxHeader.IsVisible = false;
 SearchHeader.IsVisible = true;
 MarkAllReadBanner.IsVisible = false;
 if (BindingContext is VelriLia.ViewModels.InboxViewModel vm)
  SearchFilters.SetAccounts(vm.EnabledAccounts);
 SearchStatusLabel.IsVisible = false;
 Dispatcher.Dispatch(() => SearchEntry.Focus());
 }

/// <summary>
/// Cancels any running search and restores the folder view. Reload errors are logged rather than
/// thrown, since this handler is async void.
/// </summary>
async void OnSearchBackTapped(object? sender, TappedEventArgs e)
 {
 _searchCancellation?.Cancel();
 SearchEntry.Unfocus();
 SearchEntry.Text = "";
 if (BindingContext is VelriLia.ViewModels.InboxViewModel vm)
  vm.ClearSearch();
 SearchHeader.IsVisible = false;
 InboxHeader.IsVisible = true;
 SettingsSelectOverlay.IsVisible = false;
 try { await ReloadSelectedFolderFromCacheAsync(); }
 catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.cache.search-back", null, false); }
 }

 async void OnSearchClicked(object? sender, EventArgs e)
 {
  await ApplySearchAsync();
 }

 async void OnSearchSubmitted(object? sender, EventArgs e)
 {
  await ApplySearchAsync();
 }

/// <summary>
/// With more true the limit grows by 500 up to 2000 (500, 1000, 1500, 2000, then 2000 again);
/// otherwise it resets to 500. A From date not before Until is rejected before any search starts.
/// </summary>
async Task ApplySearchAsync(bool more = false)
{
 if (BindingContext is not VelriLia.ViewModels.InboxViewModel vm) return;
 var query = SearchFilters.Snapshot(SearchEntry.Text ?? "") with
 {
  OnlyUnread = vm.OnlyUnread,
  OnlyFlagged = vm.OnlyFlagged,
  OnlyAttachments = vm.OnlyAttachments,
  OnlyUnscanned = vm.OnlyUnscanned
 };
 if (query.From is { } from && query.Until is { } until && from >= until)
 {
  SearchStatusLabel.IsVisible = true;
  SearchStatusLabel.Text = L.Get("MailSearchInvalidDates");
  return;
 }
 // Each search owns a fresh token source. The ReferenceEquals checks below let only the newest
 // search reset the buttons or show an error.
 _searchCancellation?.Cancel();
 _searchCancellation?.Dispose();
 var cancellation = new CancellationTokenSource();
 _searchCancellation = cancellation;
 var searchToken = cancellation.Token;
 _searchResultLimit = more ? Math.Min(2000, _searchResultLimit + 500) : 500;
 var limit = _searchResultLimit;
 // The Inbox view only holds the current virtualized window. Local search runs against
 // the durable cache across every enabled account, not just the loaded subset.
 var accounts = vm.EnabledAccounts.ToArray();
 var global = SearchFilters.IsGlobal;
 // Hide the filter controls while searching and show a working status instead.
 SearchMoreButton.IsVisible = false;
 SearchFilters.IsVisible = false;
 SettingsSelectOverlay.IsVisible = false;
 UpdateSearchFilterCaption();
 SearchStatusLabel.IsVisible = true;
 SearchStatusLabel.Text = L.Get("MailSearchRunning");
 SearchButton.IsEnabled = false;
 SearchButton.IsVisible = false;
 SearchActivityIndicator.IsVisible = true;
 SearchActivityIndicator.IsRunning = true;
 SearchEntry.Unfocus();
 // Yields so the running status and spinner can render before the search starts.
 await Task.Yield();
 try
 {
  // Asks for one result beyond the limit; getting it shows that more results exist.
  var results = await Task.Run(() => _mailCacheService.SearchMessagesAsync(
   query,
   accounts,
   limit + 1,
   searchToken), searchToken);
  searchToken.ThrowIfCancellationRequested();
  // Drops the results if the user has left search or the mail list while it ran.
  if (!SearchHeader.IsVisible || !IsMailListVisible) return;
  vm.ShowSearchResults(
   results.Take(limit),
   query.Text,
   query.Matches,
   limit);
  // Reports the count the view model kept, not the raw result count.
  SearchStatusLabel.Text = L.F(results.Count > limit ? "MailSearchLimited" : "MailSearchFound", vm.Messages.Count);
  // The More button appears only when there is an extra result and the limit is still below 2000.
  SearchMoreButton.IsVisible = results.Count > limit && limit < 2000;
  // Global search then queries the servers, passing the local results and the same token.
  if (global) await SearchServersAsync(query, accounts, results, limit, vm, searchToken);
 }
 catch (OperationCanceledException) { }
 catch (Exception ex)
 {
  await ErrorLogService.LogAsync(ex, "mail.search");
  if (ReferenceEquals(_searchCancellation, cancellation))
   SearchStatusLabel.Text = L.Get("MailSearchError");
 }
 finally
 {
  if (ReferenceEquals(_searchCancellation, cancellation))
  {
   SearchActivityIndicator.IsRunning = false;
   SearchActivityIndicator.IsVisible = false;
   SearchButton.IsEnabled = true;
   SearchButton.IsVisible = true;
  }
 }
}

 /// <summary>
 /// The add-account screen opens with the last selected provider already chosen.
 /// </summary>
 void OnAddAccountClicked(object? sender, EventArgs e)
 {
 CloseMessageDetail();
 AccountsPanel.IsVisible = false;
 AddAccountPanel.IsVisible = true;
 SelectProvider(MailProviders.Get(_selectedProviderKey));
 }

 void OnAddAccountBackTapped(object? sender, TappedEventArgs e)
 {
 AddAccountPanel.IsVisible = false;
 AccountsPanel.IsVisible = true;
 }

 void OnProviderSelected(object? sender, TappedEventArgs e)
 {
 // Ignores taps whose parameter is not a provider key string.
 if (e.Parameter is string key) SelectProvider(MailProviders.Get(key));
 }
}
