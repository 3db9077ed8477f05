/*
 * Drives the parts of the main page that handle push notifications, per-folder and per-sender mail
 * notifications, the mail search filters with a server search across accounts, and grouping the
 * inbox by sender. Handlers read control state and write it into PushNotificationService or
 * MailNotificationSettings, and refresh methods write stored state back into the controls. While a
 * refresh runs, a guard flag is set, so the change events raised by those writes are ignored
 * instead of being saved back. Server search merges local and remote results into the inbox view
 * model as each account answers. Sender rows are rebuilt through a delayed, version-checked
 * dispatch.
 */
using System.Net.Mail;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// Copies the service's current state into every push control. Setting IsToggled and IsChecked
    /// here raises the toggle and checkbox events, so the flag makes those handlers return at once.
    /// The finally clears the flag even if a read throws. When signed out, the controls stay
    /// visible but are disabled.
    /// </summary>
    private void RefreshPushNotificationSettings()
    {
        _refreshingPushNotifications = true;
        try
        {
            AndroidPushCard.IsVisible = PushNotificationService.Available;
            AndroidPushSwitch.IsToggled = PushNotificationService.Enabled;
            AndroidPushSwitch.IsEnabled = CloudAccountService.Current.IsSignedIn;
            AndroidPushTestButton.IsVisible = PushNotificationService.Enabled;
            AndroidPushTestButton.IsEnabled = CloudAccountService.Current.IsSignedIn;
            AndroidPushOptions.IsVisible = PushNotificationService.Enabled;
            AndroidPushOptions.IsEnabled = CloudAccountService.Current.IsSignedIn;
            AndroidPushMailCheckBox.IsChecked = PushNotificationService.MailEnabled;
            AndroidPushCalendarCheckBox.IsChecked = PushNotificationService.CalendarEnabled;
            AndroidPushSecurityCheckBox.IsChecked = PushNotificationService.SecurityEnabled;
            AndroidPushSyncCheckBox.IsChecked = PushNotificationService.SyncProblemsEnabled;
            AndroidPushUpdatesCheckBox.IsChecked = PushNotificationService.UpdatesEnabled;
            AndroidPushDetailsCheckBox.IsChecked = PushNotificationService.ShowMailDetails;
            // A non-empty status from the service takes priority. Otherwise a localized hint is
            // chosen by sign-in state.
            AndroidPushStatus.Text = PushNotificationService.Status.Length > 0
                ? PushNotificationService.Status
                : L.Get(CloudAccountService.Current.IsSignedIn ? "PushReady" : "PushSignIn");
        }
        finally
        {
            _refreshingPushNotifications = false;
        }
    }

    /// <summary>
    /// Runs for any of the six checkboxes but writes all six values at once, so the service always
    /// gets a full snapshot. It is ignored during a refresh or while push is off. The options are
    /// disabled during the save so another change cannot start an overlapping save. Afterwards they
    /// are re-enabled only if the account is still signed in.
    /// </summary>
    private async void OnAndroidPushPreferenceChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (_refreshingPushNotifications || !PushNotificationService.Enabled) return;
        PushNotificationService.MailEnabled = AndroidPushMailCheckBox.IsChecked;
        PushNotificationService.CalendarEnabled = AndroidPushCalendarCheckBox.IsChecked;
        PushNotificationService.SecurityEnabled = AndroidPushSecurityCheckBox.IsChecked;
        PushNotificationService.SyncProblemsEnabled = AndroidPushSyncCheckBox.IsChecked;
        PushNotificationService.UpdatesEnabled = AndroidPushUpdatesCheckBox.IsChecked;
        PushNotificationService.ShowMailDetails = AndroidPushDetailsCheckBox.IsChecked;
        AndroidPushOptions.IsEnabled = false;
        try
        {
            await PushNotificationService.SavePreferencesAsync();
            AndroidPushStatus.Text = L.Get("PushPreferencesSaved");
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "push.preferences");
            AndroidPushStatus.Text = ex.Message;
        }
        finally { AndroidPushOptions.IsEnabled = CloudAccountService.Current.IsSignedIn; }
    }

    /// <summary>
    /// Switching on first asks the user to accept a disclosure. If the user declines, the early
    /// return still runs the finally. RefreshPushNotificationSettings then sets the switch back to
    /// the service's Enabled value, and its flag keeps this handler from running again. The same
    /// refresh restores the controls after an error.
    /// </summary>
    private async void OnAndroidPushToggled(object? sender, ToggledEventArgs e)
    {
        if (_refreshingPushNotifications || !PushNotificationService.Available) return;
        AndroidPushSwitch.IsEnabled = false;
        AndroidPushTestButton.IsEnabled = false;
        try
        {
            if (e.Value)
            {
                if (!await AppDialogs.AlertAsync(
                        this,
                        L.Get("ForeignServiceTitle"),
                        L.Get("PushPrivacyDisclosure"),
                        L.Get("ForeignServiceEnable"),
                        L.Get("S0994")))
                {
                    return;
                }
                await PushNotificationService.EnableAsync();
                // The account is synchronized right after enabling, while the switch is still
                // disabled.
                await CloudAccountService.Current.SyncAsync();
            }
            else
                await PushNotificationService.DisableAsync();
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "push.settings");
            AndroidPushStatus.Text = ex.Message;
        }
        finally
        {
            RefreshPushNotificationSettings();
        }
    }

    /// <summary>
    /// The button is re-enabled afterwards whether the send worked or not, and without checking
    /// sign-in state.
    /// </summary>
    private async void OnAndroidPushTestClicked(object? sender, EventArgs e)
    {
        AndroidPushTestButton.IsEnabled = false;
        try
        {
            await PushNotificationService.SendTestAsync();
            AndroidPushStatus.Text = L.Get("PushTestSent");
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "push.test");
            AndroidPushStatus.Text = ex.Message;
        }
        finally { AndroidPushTestButton.IsEnabled = true; }
    }

    /// <summary>
    /// The picker index is the enum's numeric value, so the picker's items must be in the same
    /// order as MailNotificationMode.
    /// </summary>
    private void ApplyNotificationSettings(MailNotificationSettings settings)
    {
        NotificationModePicker.SelectedIndex = (int)settings.Mode;
        NotificationSoundSwitch.IsToggled = settings.SoundEnabled;
        NotificationSoundValue.Text = NotificationSounds.Name(settings.Sound);
        UpdateNotificationModeVisibility(settings.Mode);
    }

    /// <summary>
    /// Adds one row: the folder name in the star column and a checkbox in the auto column. The
    /// checkbox is checked when settings.Folders contains the key. IsChecked is set in the
    /// initializer, before the handler is attached, so the initial value does not raise a save.
    /// </summary>
    private void AddNotificationFolder(string key, string name, MailNotificationSettings settings)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        var label = new Label
        {
            Text = name,
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        var check = new CheckBox
        {
            IsChecked = settings.Folders.Contains(key),
            VerticalOptions = LayoutOptions.Center
        };
        check.CheckedChanged += (_, e) =>
        {
            // Ignore events fired while the panel is loading its settings:
            // those would save each folder back unchanged with a fresh
            // timestamp and needlessly resynchronize the whole account.
            if (_notificationSettingsReady
                && !_refreshingNotificationSettings
                && _settingsSection == "notifications"
                && MorePanel.IsVisible)
            {
                MailNotificationSettings.SetFolder(key, e.Value);
            }
        };
        row.Add(label);
        row.Add(check, column: 1);
        NotificationFoldersList.Children.Add(row);
    }

    /// <summary>
    /// Receives the picker index. It returns during loading or refresh, and for any index that is
    /// not a defined mode, such as -1 when the picker is cleared. The visibility update then uses
    /// the stored mode, which equals the selected one after a save.
    /// </summary>
    private void ApplyNotificationMode(int selected)
    {
        if (!_notificationSettingsReady || _refreshingNotificationSettings
            || !Enum.IsDefined((MailNotificationMode)selected))
            return;
        // Only save when the mode actually changed, so that merely opening
        // the panel does not resynchronize the accounts.
        var settings = MailNotificationSettings.Load();
        if ((int)settings.Mode != selected)
        {
            settings.Mode = (MailNotificationMode)selected;
            settings.Save();
        }
        NotificationModePicker.SelectedIndex = selected;
        UpdateNotificationModeVisibility(settings.Mode);
    }

    private void UpdateNotificationModeVisibility(MailNotificationMode mode)
    {
        // Any mode other than Folders or Senders hides both sections.
        NotificationFoldersSection.IsVisible = mode == MailNotificationMode.Folders;
        NotificationSendersSection.IsVisible = mode == MailNotificationMode.Senders;
    }

    /// <summary>
    /// The text is trimmed and then must equal the parsed address, ignoring case. A display-name
    /// form parses, but its Address part differs from the whole text, so it is rejected. A
    /// differently cased address passes and is stored lowercased.
    /// </summary>
    private void OnAddNotificationSender(object? sender, EventArgs e)
    {
        var text = NotificationSenderEntry.Text?.Trim() ?? "";
        // The address must be strictly canonical (no display-name form,
        // comments, whitespace or trailing dot), or the entry would be
        // displayed but never match.
        if (!(MailAddress.TryCreate(text, out var parsed)
              && string.Equals(parsed.Address, text, StringComparison.OrdinalIgnoreCase)))
        {
            NotificationSenderStatus.Text = L.Get("S0205");
            return;
        }
        var settings = MailNotificationSettings.Load();
        // The duplicate check ignores case, matching the lowercased storage below.
        if (settings.Senders.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            NotificationSenderStatus.Text = L.Get("S1691");
            return;
        }
        settings.Senders.Add(text.ToLowerInvariant());
        settings.Save();
        NotificationSenderEntry.Text = "";
        NotificationSenderStatus.Text = "";
        RefreshNotificationSenders();
    }

    /// <summary>
    /// Clears and rebuilds the whole list on each call, one row per stored sender. The empty label
    /// appears only when there are no senders.
    /// </summary>
    private void RefreshNotificationSenders()
    {
        NotificationSendersList.Children.Clear();
        var settings = MailNotificationSettings.Load();
        foreach (var email in settings.Senders)
        {
            var row = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto))
            };
            row.Add(new Label
            {
                Text = email,
                FontSize = 13,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            });
            var remove = new Button
            {
                Text = L.Get("S1572"),
                FontSize = 12,
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(8, 0)
            };
            // The handler reloads the latest settings rather than reusing the snapshot taken when
            // the row was built, so changes made since then are kept. It removes every entry
            // matching the captured address, ignoring case, then saves and rebuilds the list.
            remove.Clicked += (_, _) =>
            {
                var latest = MailNotificationSettings.Load();
                latest.Senders.RemoveAll(value => value.Equals(
                    email, StringComparison.OrdinalIgnoreCase));
                latest.Save();
                RefreshNotificationSenders();
            };
            row.Add(remove, column: 1);
            NotificationSendersList.Children.Add(row);
        }
        EmptyNotificationSendersLabel.IsVisible = settings.Senders.Count == 0;
    }

    /// <summary>
    /// The checkbox mirrors whether the managed folder's local key is in Folders. With no folder id
    /// it is unchecked. The flag stops OnManagedFolderNotificationChanged from writing this value
    /// back.
    /// </summary>
    private void RefreshManagedFolderNotification()
    {
        _refreshingManagedFolderNotification = true;
        try
        {
            var settings = MailNotificationSettings.Load();
            ManagedFolderNotificationsCheckBox.IsChecked = _managedMailFolderId.HasValue
                && settings.Folders.Contains(MailNotificationSettings.LocalFolderKey(_managedMailFolderId.Value));
        }
        finally { _refreshingManagedFolderNotification = false; }
    }

    private void OnManagedFolderNotificationChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (_refreshingManagedFolderNotification || !_managedMailFolderId.HasValue)
            return;
        MailNotificationSettings.SetFolder(
            MailNotificationSettings.LocalFolderKey(_managedMailFolderId.Value), e.Value);
    }

    /// <summary>
    /// A null rule clears the text fields and resets the attachment mode to 0, the first name. The
    /// mode is used as an index into RuleAttachmentNames, so it must stay within that array.
    /// </summary>
    private void SetRuleConditions(MailRoutingRule? rule)
    {
        RuleDomainEntry.Text = rule?.SenderDomain ?? "";
        RuleSubjectEntry.Text = rule?.SubjectContains ?? "";
        RuleBodyEntry.Text = rule?.BodyContains ?? "";
        _ruleAttachmentMode = rule?.AttachmentMode ?? 0;
        RuleAttachmentsButton.Text = RuleAttachmentNames[_ruleAttachmentMode];
    }

    private async void OnRuleAttachmentsClicked(object? sender, EventArgs e)
    {
        var choice = await AppDialogs.ActionSheetAsync(
            this, L.Get("S0227"), L.Get("S0994"), null, RuleAttachmentNames);
        // Cancel or dismissal returns a value not in the array, which gives -1 and leaves the
        // current mode unchanged.
        var selected = Array.IndexOf(RuleAttachmentNames, choice);
        if (selected >= 0)
        {
            _ruleAttachmentMode = selected;
            RuleAttachmentsButton.Text = RuleAttachmentNames[selected];
        }
    }

    /// <summary>
    /// Connects the filter control's events to this page. A reset request from the tray goes
    /// through the same handler as the page's own reset button.
    /// </summary>
    private void InitializeMailSearch()
    {
        // Native filter controls share the common settings popover shell.
        SearchFilters.SelectRequested += (anchor, labels, icons, selected, apply) =>
            ShowSettingsSelect(
                anchor,
                labels,
                icons,
                selected,
                apply,
                null,
                MailPanel.Width);
        SearchFilters.Edited += SearchEdited;
        SearchFilters.ResetRequested += () => OnSearchResetClicked(this, EventArgs.Empty);
    }

    private void SearchEdited()
    {
        // A change to any criterion requires a new explicit decision to scan:
        // cancel any running scan immediately and never reuse a stale outcome.
        _searchCancellation?.Cancel();
        // The control can report a change while the page is still being built
        // (invoked from its own constructor): avoid touching UI that does not
        // exist yet.
        if (SearchMoreButton is null) return;
        SearchMoreButton.IsVisible = false;
        SearchStatusLabel.IsVisible = false;
        UpdateSearchFilterCaption();
    }

    /// <summary>
    /// The badge and number show how many filters are active, and the accessible description
    /// carries the same count. The button gets a border, with separate light and dark theme colors,
    /// only while the tray is open.
    /// </summary>
    private void UpdateSearchFilterCaption()
    {
        var active = SearchFilters.ActiveCount;
        SearchFilterBadge.IsVisible = active > 0;
        SearchFilterCount.Text = active.ToString();
        SemanticProperties.SetDescription(SearchFiltersButton,
            active == 0 ? L.Get("MailSearchFilters")
                : L.F("MailSearchFilterCount", active));
        SearchFiltersButton.SetAppThemeColor(Button.BorderColorProperty,
            SearchFilters.IsVisible ? Color.FromArgb("#0075A8") : Colors.Transparent,
            SearchFilters.IsVisible ? Color.FromArgb("#00D9F5") : Colors.Transparent);
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) =>
        SearchEdited();

    /// <summary>
    /// Toggles the tray, refreshes its account list from the view model's enabled accounts, and
    /// caps its height at 36 percent of the page, clamped to 120 to 260. A page 500 tall gives 180;
    /// at 300 the 108 is raised to 120; at 1000 the 360 is cut to 260.
    /// </summary>
    private void OnSearchFiltersClicked(object? sender, EventArgs e)
    {
        // The tray takes space above the result list: dismiss the keyboard so
        // the user sees it, and close any open section picker with it.
        SearchEntry.Unfocus();
        SearchFilters.IsVisible = !SearchFilters.IsVisible;
        SettingsSelectOverlay.IsVisible = false;
        if (BindingContext is InboxViewModel search)
        {
            SearchFilters.SetAccounts(search.EnabledAccounts);
        }
        // Cap the tray relative to this page so on a large screen it does
        // not consume the whole page.
        SearchFilters.MaximumHeightRequest = Math.Clamp(Height * 0.36, 120, 260);
        UpdateSearchFilterCaption();
    }

    /// <summary>
    /// Setting the entry text to empty raises OnSearchTextChanged only if the text changed. The
    /// explicit SearchEdited at the end still cancels a running server search and hides the more
    /// button when the text was already empty.
    /// </summary>
    private void OnSearchResetClicked(object? sender, EventArgs e)
    {
        SearchFilters.Reset();
        SearchEntry.Text = "";
        if (BindingContext is InboxViewModel search)
        {
            search.OnlyUnread = search.OnlyFlagged = search.OnlyAttachments =
                search.OnlyUnscanned = false;
            search.ClearSearch();
        }
        SettingsSelectOverlay.IsVisible = false;
        SearchEdited();
    }

    private async void OnSearchMoreClicked(object? sender, EventArgs e) =>
        await ApplySearchAsync(true);

    /// <summary>
    /// Credentials are filtered to enabled accounts that are in accounts, ignoring case, and that
    /// match query.AccountEmail when one is set. Each account is asked for limit + 1 results, so
    /// getting more than limit shows that more exist.
    /// </summary>
    private async Task SearchServersAsync(MailSearchQuery query, string[] accounts,
        IReadOnlyList<MailMessageSummary> local, int limit, InboxViewModel vm,
        CancellationToken token)
    {
        var credentials = await _credentialService.GetAccountsAsync();
        var providers = credentials.Where(p =>
            p.IsEnabled && accounts.Contains(p.AccountEmail,
                StringComparer.OrdinalIgnoreCase)
            && (query.AccountEmail == null
                || p.AccountEmail.Equals(query.AccountEmail,
                    StringComparison.OrdinalIgnoreCase))).ToArray();
        token.ThrowIfCancellationRequested();
        var remote = new List<MailMessageSummary>();
        // With limit 100 and 101 local results, the result is marked limited before any server
        // answers.
        var incomplete = local.Count > limit;
        var failures = 0;
        var completed = 0;
        // At most two accounts are searched at the same time.
        using var concurrency = new SemaphoreSlim(2);
        // The semaphore is created before this return and is disposed by the using at method exit
        // in either case.
        if (providers.Length == 0)
        {
            SearchStatusLabel.Text = L.Get("MailSearchGlobalNoAccounts");
            return;
        }
        SearchStatusLabel.Text = L.F("MailSearchGlobalProgress",
            0, providers.Length, vm.Messages.Count);
        try
        {
            // The server call itself runs on the thread pool through Task.Run. The shared list and
            // the counters are updated after that await returns.
            await Task.WhenAll(providers.Select(async provider =>
            {
                await concurrency.WaitAsync(token);
                try
                {
                    var credential = await _credentialService.GetAsync(
                        provider);
                    if (credential == null)
                    {
                        // A missing credential counts as a failure. The return still passes
                        // through the finally, which releases the slot and counts the account as
                        // completed. It skips the progress update below.
                        failures++;
                        return;
                    }
                    var result = await Task.Run(() =>
                        _imapMailService.SearchServerAsync(
                            provider, credential, query, limit + 1,
                            _mailCacheService, token), token);
                    token.ThrowIfCancellationRequested();
                    remote.AddRange(result.Messages);
                    // An account that reports an incomplete result marks the whole search as
                    // limited and is also counted as a failure, so the final status reports a
                    // partial result.
                    incomplete |= result.Incomplete;
                    if (result.Incomplete) failures++;
                }
                // Cancellation is not a server failure: it simply ends this
                // obsolete search and must not be counted as a failed account.
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The rethrow faults Task.WhenAll. The outer finally still runs cache
                    // maintenance before the exception leaves this method.
                    throw;
                }
                catch (Exception)
                {
                    // Failures are only counted, not logged one by one.
                    failures++;
                }
                finally
                {
                    concurrency.Release();
                    // Counted for every account, successful or not, to drive the progress text.
                    completed++;
                }
                token.ThrowIfCancellationRequested();
                if (!SearchHeader.IsVisible || !IsMailListVisible) return;
                // Merge in an order independent of which account answered
                // first, then show the visible slice.
                var merged = MailServerSearchPolicy.Merge(local, remote, limit + 1);
                vm.ShowSearchResults(merged.Take(limit), query.Text, query.Matches, limit);
                SearchStatusLabel.Text = L.F("MailSearchGlobalProgress",
                    completed, providers.Length, vm.Messages.Count);
            }));
        }
        finally
        {
            // Even a canceled or otherwise interrupted search may already
            // have cached messages: enforce the cache limits once for all
            // accounts instead of repeating it for every account.
            try { await Task.Run(EnforceMailCacheLimitsAsync); }
            catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.search.cache-maintenance"); }
        }

        // The token is checked again because cancellation may arrive during cache maintenance.
        token.ThrowIfCancellationRequested();
        // Dismissing the search while accounts were still being queried must
        // not repopulate the already-restored inbox listing.
        if (!SearchHeader.IsVisible || !IsMailListVisible) return;
        var final = MailServerSearchPolicy.Merge(local, remote, limit + 1);
        vm.ShowSearchResults(final.Take(limit), query.Text, query.Matches, limit);
        // Any failure gives the partial status with the failure count. Otherwise the result is
        // limited if any account was incomplete or the merge exceeded limit; with limit 100 and
        // 101 merged, 100 are shown, the status reads limited, and the more button appears. The
        // more button is shown only when the result is limited and limit is below 2000.
        SearchStatusLabel.Text = failures > 0
            ? L.F("MailSearchGlobalPartial", vm.Messages.Count, failures)
            : L.F(incomplete || final.Count > limit
                    ? "MailSearchGlobalLimited" : "MailSearchGlobalFound",
                vm.Messages.Count);
        // Reaching the absolute ceiling leaves no button.
        SearchMoreButton.IsVisible = (incomplete || final.Count > limit)
                                     && limit < 2000;
    }

    /// <summary>
    /// Keeps the page's existing template as the default and adds a conversation row template and a
    /// group template. The selector reads _senderGrouping through a delegate on each item, so
    /// switching the flag needs no new selector. Every change to the Messages collection queues a
    /// delayed rebuild.
    /// </summary>
    private void InitializeSenderGroups()
    {
        var messageTemplate = InboxCollection.ItemTemplate;
        // Each DataTemplate has its own instance: reusing a single instance
        // across all three entries of the selector would duplicate gestures
        // and name scopes.
        DataTemplate messageRowTemplate = new(() => new MailSenderMessageView(
            message => OnMessageTapped(this, new(message)),
            message =>
            {
                // Suppress the tap that may still follow the bulk toggle.
                _bulkSuppressTapUntil = DateTime.UtcNow.AddMilliseconds(350);
                ToggleBulk(message);
            },
            message => OnMailFlagTapped(this, new(message))));
        DataTemplate groupTemplate = new(() => new MailSenderGroupView(
            ToggleSenderGroup, SelectSenderGroup));
        InboxCollection.ItemTemplate = new SenderTemplateSelector(
            messageTemplate, messageRowTemplate, groupTemplate,
            () => _senderGrouping);
        _senderGrouping = ProfileStorage.Get(GroupSendersPreference, false);
        // Setting IsToggled raises OnGroupSendersToggled. Because _senderGroupsReady is still
        // false, that handler returns without saving the value back.
        GroupSendersSwitch.IsToggled = _senderGrouping;
        _senderGroupsReady = true;
        ((InboxViewModel)BindingContext).Messages.CollectionChanged +=
            (_, _) => QueueSenderRebuild();
        RebuildSenderRows();
    }

    /// <summary>
    /// Saves the preference and rebuilds at once, without the delay used for collection changes.
    /// </summary>
    private void OnGroupSendersToggled(object? sender, ToggledEventArgs e)
    {
        if (!_senderGroupsReady) return;
        _senderGrouping = e.Value;
        ProfileStorage.Set(GroupSendersPreference, e.Value);
        RebuildSenderRows();
    }

    /// <summary>
    /// While a rebuild is queued, further changes are ignored, and nothing is queued while the mail
    /// list is hidden. The 150 ms delay gathers a burst of collection changes into one rebuild. For
    /// example, if version 5 is queued and the user then switches grouping, RebuildSenderRows moves
    /// to version 6 and rebuilds immediately, and the delayed callback for 5 does nothing.
    /// </summary>
    private void QueueSenderRebuild()
    {
        if (_senderRebuildQueued || !IsMailListVisible) return;
        _senderRebuildQueued = true;
        var version = ++_senderRebuildVersion;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), () =>
        {
            // A newer rebuild has superseded this one.
            if (version != _senderRebuildVersion) return;
            _senderRebuildQueued = false;
            RebuildSenderRowsCoreSafely();
        });
    }

    /// <summary>
    /// Clearing the queued flag and raising the version makes any pending delayed rebuild stale and
    /// lets a new one be queued later.
    /// </summary>
    private void RebuildSenderRows()
    {
        _senderRebuildQueued = false;
        _senderRebuildVersion++;
        RebuildSenderRowsCoreSafely();
    }

    /// <summary>
    /// The finally records the end marker whether or not the rebuild threw.
    /// </summary>
    private void RebuildSenderRowsCoreSafely()
    {
        try { RebuildSenderRowsCore(); }
        // An exception in the dispatched callback would otherwise go
        // unobserved: record and log it and keep the app alive, the next
        // change rebuilds again.
        catch (Exception error)
        {
            DiagnosticTrail.Record(DiagnosticAction.UiOperationFailed);
            _ = ErrorLogService.LogAsync(error, "ui.mail.rows", offerReport: true);
        }
        finally { DiagnosticTrail.Record(DiagnosticAction.SenderRowsRebuildEnd); }
    }

    /// <summary>
    /// The selector keeps its three templates so that switching the grouping
    /// flag does not require reassigning <c>InboxCollection.ItemTemplate</c>.</summary>
    private sealed class SenderTemplateSelector(
        DataTemplate messageTemplate, DataTemplate messageRowTemplate,
        DataTemplate groupTemplate, Func<bool> isEnabled) : DataTemplateSelector
    {
        /// <summary>
        /// With grouping on, group items get the group template and messages with more than one
        /// conversation entry get the row template. Every other item, and every item while grouping
        /// is off, gets the original template.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
            isEnabled() && item is MailSenderGroup
                ? groupTemplate
                : isEnabled() && item is MailMessageSummary { ConversationCount: > 1 }
                    ? messageRowTemplate
                    : messageTemplate;
    }
}
