/*
 * Drives the calendar's group view and its live clock, and ties the main page to cloud account
 * state. A group refresh loads the groups and the year's occurrences, rebuilds the group rows with
 * upcoming counts, then filters, sorts and titles the selected group's entries before
 * SetCalendarEntries binds them. A one-second dispatcher timer runs while both calendar panels
 * report visible. It redoes the agenda once a minute and updates entry clocks on the other ticks.
 * Cloud sync subscribes to service events and starts a 30-second timer, and data-applied events
 * repair folder selection, reload the calendar and rebuild account rows and idle services.
 */
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage
{
    private async Task RefreshCalendarGroupViewAsync()
    {
        if (!_isCalendarOpen || !CalendarPanel.IsVisible) return;
        // Each call takes a new version number, so a slower earlier call can drop its result.
        // Example: call A holds 5, call B bumps the counter to 6, and when A resumes after its
        // awaits the check 5 != 6 makes it return.
        int version = ++_groupRenderVersion;
        try
        {
            var groups = await _calendarService.GetGroupsAsync();
            var year = await _calendarService.GetYearOccurrencesAsync(DateTime.Today.Year);
            // Rechecked after the awaits, because the user may have left groups mode or closed the
            // calendar meanwhile.
            if (!_calendarGroupsMode || version != _groupRenderVersion || !_isCalendarOpen || !CalendarPanel.IsVisible) return;
            // A selection whose group no longer exists falls back to the empty id, the same id
            // that orphaned entries get on the next line.
            if (!groups.Any(g => g.Id == _viewedCalendarGroup)) _viewedCalendarGroup = "";
            var groupIds = groups.Select(g => g.Id).ToHashSet();
            // This changes the loaded entry objects, so entries of deleted groups are counted and
            // listed under the fallback row.
            foreach (var entry in year) if (!groupIds.Contains(entry.Entry.GroupId)) entry.Entry.GroupId = "";
            CalendarGroupsList.Children.Clear();
            // Only entries dated today or later are counted. Example: three future entries and one
            // past entry in group "a" give that row a count of 3.
            var counts = year.Where(r => r.Date >= DateTime.Today).GroupBy(r => r.Entry.GroupId).ToDictionary(g => g.Key, g => g.Count());
            foreach (var group in groups) AddCalendarGroupRow(group, counts);
            // The divider is added only when named groups sit above the fallback row.
            if (groups.Count > 0)
                CalendarGroupsList.Children.Add(new BoxView { HeightRequest = 1, Margin = new Thickness(0, 8), Color = ThemeService.IsDark ? Color.FromArgb("#344A59") : Color.FromArgb("#C8DAE7") });
            AddCalendarGroupRow(new CalendarGroup { Name = L.Get("S0143") }, counts);

            var selectedEntries = year.Where(r => r.Entry.GroupId == _viewedCalendarGroup).ToList();
            CalendarSelectedDateLabel.Text = groups.FirstOrDefault(g => g.Id == _viewedCalendarGroup)?.Name ?? L.Get("S0143");
            var today = DateTime.Today;
            var culture = L.Culture;
            // The filter value "tasks" keeps only tasks and "marks" keeps only non-tasks, and any
            // other value keeps both. Creation ticks break ties between entries with the same day
            // and time key.
            var entries = selectedEntries
                .Where(r => _calendarGroupFilter != "tasks" || r.IsTask)
                .Where(r => _calendarGroupFilter != "marks" || !r.IsTask)
                .Where(r => CalendarShowCompleted.IsToggled || !r.IsCompleted)
                .Where(r => CalendarShowPast.IsToggled || r.Date >= today)
                .OrderBy(r => r.Date.Date).ThenBy(r => r.Entry.TimeSortKey).ThenBy(r => r.Entry.CreatedAtUtcTicks).ToList();
            // Only the first entry of each day keeps a section title and later ones get "".
            // Example: three entries on 5 June give the title to the first and blanks to the other
            // two.
            string previousSectionTitle = "";
            foreach (var entry in entries)
            {
                // Today's title uses a localized prefix and omits the year, and other days include
                // the year.
                string sectionTitle = entry.Date == today ? L.Get("S1375") + today.ToString("d MMMM", culture) : entry.Date.ToString("d MMMM yyyy", culture);
                entry.SectionTitle = sectionTitle != previousSectionTitle ? sectionTitle : "";
                previousSectionTitle = sectionTitle;
            }
            SetCalendarEntries(entries);
        }
        catch (Exception ex) { await CalendarGroupError(ex); }
    }

    private void AddCalendarGroupRow(CalendarGroup group, IReadOnlyDictionary<string, int> counts)
    {
        var text = ThemeService.IsDark ? Colors.White : Color.FromArgb("#0B2854");
        // A group with no upcoming entries gets 0, which shows as an empty label.
        int count = counts.GetValueOrDefault(group.Id);
        var grid = new Grid
        {
            Padding = new Thickness(12, 10),
            ColumnSpacing = 10,
            ColumnDefinitions = new() { new ColumnDefinition(24), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(18) }
        };
        grid.Add(new Views.ThinIconView { Icon = Views.ThinIcon.RuleFolder, IconColor = text, HeightRequest = 22, VerticalOptions = LayoutOptions.Center });
        grid.Add(new Label { Text = group.Name, FontSize = 15, TextColor = text, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation }, 1);
        grid.Add(new Label { Text = count == 0 ? "" : count.ToString(), FontSize = 13, TextColor = text, VerticalOptions = LayoutOptions.Center }, 2);
        grid.Add(new Views.ThinIconView { Icon = Views.ThinIcon.ChevronRight, IconColor = text, HeightRequest = 18, VerticalOptions = LayoutOptions.Center }, 3);
        var row = new Border
        {
            Content = grid,
            BackgroundColor = group.Id == _viewedCalendarGroup ? ThemeService.SelectionBackground : Colors.Transparent,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }
        };
        var tap = new TapGestureRecognizer();
        // A tap stores the selection, opens the detail view, then re-renders so the highlight
        // moves to this row.
        tap.Tapped += async (_, _) =>
        {
            _viewedCalendarGroup = group.Id;
            OpenCalendarDetail();
            await RefreshCalendarGroupViewAsync();
        };
        row.GestureRecognizers.Add(tap);
        CalendarGroupsList.Children.Add(row);
    }

    private static bool UsesInlineCalendar => !UsesDesktopPresentation;

    private void RefreshCalendarClock()
    {
        // Skipped while the window is inactive or the day detail is hidden, so hidden ticks do no
        // work.
        if (!_isWindowActive || !CalendarPanel.IsVisible || !CalendarDayDetailPanel.IsVisible) return;
        var now = DateTime.Now;
        CalendarCurrentTimeLabel.Text = now.ToString("HH:mm:ss");
        // Seconds are truncated so the comparison below changes once per minute.
        var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        // On the first tick of a new minute the agenda is fully reconfigured and the per-entry
        // UpdateClock loop is skipped for that tick.
        if (minute != _lastAgendaMinute)
        {
            CalendarEntryOccurrence.ConfigureAgenda(_timedCalendarEntries, now, true, _calendarGroupsMode);
            _lastAgendaMinute = minute;
            return;
        }
        foreach (var entry in _timedCalendarEntries) entry.UpdateClock(now);
    }

    private void UpdateCalendarClock()
    {
        if (CalendarPanel.IsVisible && CalendarDayDetailPanel.IsVisible)
        {
            RefreshCalendarClock();
            // The null-conditional calls cover use before InitializeCalendarLayout has created the
            // timer.
            _calendarClockTimer?.Start();
        }
        else _calendarClockTimer?.Stop();
    }

    private void InitializeCalendarLayout()
    {
        _calendarClockTimer = Dispatcher.CreateTimer();
        _calendarClockTimer.Interval = TimeSpan.FromSeconds(1);
        _calendarClockTimer.Tick += (_, _) => RefreshCalendarClock();
        // Visibility changes of either panel start or stop the timer through UpdateCalendarClock.
        CalendarPanel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsVisible)) UpdateCalendarClock(); };
        CalendarDayDetailPanel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsVisible)) UpdateCalendarClock(); };
        Unloaded += (_, _) => _calendarClockTimer.Stop();
        Loaded += (_, _) => UpdateCalendarClock();
        // Desktop presentation keeps the detail panel in the right-hand panel, and everything
        // after this reparents it into the calendar.
        if (!UsesInlineCalendar) return;
        // The panel is removed from its old parent before it is assigned as the host's content.
        RightDetailPanel.Children.Remove(CalendarDayDetailPanel);
        CalendarInlineDetailHost.Content = CalendarDayDetailPanel;
        CalendarDayDetailPanel.RowDefinitions[1].Height = GridLength.Auto;
        CalendarDayEntriesCollection.IsVisible = false;
        CalendarInlineEntries.IsVisible = true;
        // The inline bindable layout reuses the collection's item template and empty view, so both
        // list modes render entries the same way.
        BindableLayout.SetItemTemplate(CalendarInlineEntries, CalendarDayEntriesCollection.ItemTemplate);
        BindableLayout.SetEmptyView(CalendarInlineEntries, CalendarDayEntriesCollection.EmptyView);
        CalendarDayEntriesCollection.EmptyView = null;
        CalendarDetailBack.IsVisible = false;
        if (CalendarSelectedDateLabel.Parent is Grid headerGrid)
            headerGrid.ColumnSpacing = 0;
        CalendarDateMetadata.Margin = 0;
        CalendarSelectedDateLabel.FontSize = 20;
    }

    private void SetCalendarEntries(IReadOnlyList<CalendarEntryOccurrence> entries)
    {
        // Kept so the clock timer can update these same entries later.
        _timedCalendarEntries = entries;
        CalendarEntryOccurrence.ConfigureAgenda(entries, DateTime.Now, true, _calendarGroupsMode);
        UpdateCalendarClock();
        if (UsesInlineCalendar)
            BindableLayout.SetItemsSource(CalendarInlineEntries, entries);
        else
            CalendarDayEntriesCollection.ItemsSource = entries;
    }

    private async void OnAppUpdatesClicked(object? sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new Views.AppUpdatesPage());
    }

    private async void OnCloudAccountClicked(object? sender, EventArgs e)
    {
        // Signed-in users and users with at most one stored profile get the account page, and
        // others get the profile picker.
        Page page = CloudAccountService.Current.IsSignedIn || ProfileStorage.List().Count <= 1
            ? new Views.CloudAccountPage(false, null)
            : new Views.AccountProfilesPage();
        await Navigation.PushModalAsync(page);
    }

    private async void OnCloudDeleteClicked(object? sender, EventArgs e)
    {
        // Blocked while a logout is running.
        if (!CloudAccountService.Current.IsSignedIn || _cloudLogoutPending) return;
        await Navigation.PushModalAsync(new Views.DeleteAccountPage());
    }

    private async void OnCloudLogoutClicked(object? sender, EventArgs e)
    {
        if (_cloudLogoutPending || !CloudAccountService.Current.IsSignedIn) return;
        // Set before any await, so a second click during the confirmation dialog returns at the
        // guard above.
        _cloudLogoutPending = true;
        CloudLogoutButton.IsEnabled = false;
        try
        {
            // Cancelling returns early, but the finally block still clears the flag.
            if (!await Views.AppDialogs.AlertAsync(this, L.Get("S0323"),
                L.Get("S1395"), L.Get("S0321"), L.Get("S0994"))) return;
            await CloudAccountService.Current.LogoutAsync();
        }
        catch (Exception ex)
        {
            // The failure is logged first, then shown to the user.
            await ErrorLogService.LogAsync(ex, "account.logout", null, true);
            await Views.AppDialogs.AlertAsync(
                this,
                L.Get("S0729"),
                L.Get("S1291"),
                L.Get("S1226"));
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the buttons never stay disabled.
            _cloudLogoutPending = false;
            RefreshCloudLogout();
        }
    }

    private void RefreshCloudLogout()
    {
        CloudLogoutButton.IsVisible = CloudAccountService.Current.IsSignedIn;
        CloudLogoutButton.IsEnabled = !_cloudLogoutPending
            && !CloudAccountService.Current.IsBusy;
        // The delete button mirrors the logout button's visibility and enabled state.
        CloudDeleteButton.IsVisible = CloudLogoutButton.IsVisible;
        CloudDeleteButton.IsEnabled = CloudLogoutButton.IsEnabled;
    }

    private void StartCloudSync()
    {
        // Event handlers are attached before the first status call, so later changes also reach
        // the page.
        RefreshGeneralSettings();
        AppUpdateService.Current.Changed += OnUpdateServiceChanged;
        _ = AppUpdateService.Current.CheckAsync(false, false);
        CloudAccountService.Current.DataApplied += OnCloudDataAppliedAsync;
        CloudAccountService.Current.Changed += OnCloudStatusChanged;
        OnCloudStatusChanged();
        _cloudTimer = Dispatcher.CreateTimer();
        _cloudTimer.Interval = TimeSpan.FromSeconds(30);
        // Ticks while the window is inactive do nothing.
        _cloudTimer.Tick += async (_, _) =>
        {
            if (_isWindowActive) await CloudAccountService.Current.SyncAsync();
        };
        _cloudTimer.Start();
        // Started without awaiting, so startup doesn't wait for the network.
        _ = InitializeCloudSyncAsync();
    }

    private static async Task InitializeCloudSyncAsync()
    {
        // Enrollment failures are logged and skipped, while errors from initialize, push refresh
        // or sync end this discarded task.
        await CloudAccountService.Current.InitializeAsync();
        try { await CloudAccountService.Current.EnrollCurrentKeyAsync(); }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "cloud.startup-enroll", null, true); }
        await PushNotificationService.RefreshAsync();
        await CloudAccountService.Current.SyncAsync();
    }

    private void OnCloudStatusChanged()
    {
        // Service events are marshalled to the main thread because these handlers update controls.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CloudSyncStatusLabel.Text = CloudAccountService.Current.Status;
            if (BindingContext is InboxViewModel viewModel)
                viewModel.SetDemoAccount(CloudAccountService.Current.IsSignedIn,
                    CloudAccountService.Current.Email);
            // A demo message is closed once the account is no longer a demo account.
            if (_selectedMessage?.IsDemo == true && !IsDemoAccount)
                CloseMessageDetail(false);
            RefreshCloudLogout();
            RefreshAntivirusAvailability();
        });
    }

    private Task OnCloudDataAppliedAsync()
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Folder repair runs only when mail rules changed and a local folder is selected.
            if (CloudAccountService.Current.MailRulesChanged && _selectedLocalFolderId is { } folderId)
            {
                var localFolder = (await _mailRuleService.GetFoldersAsync()).FirstOrDefault(f => f.Id == folderId);
                if (localFolder is not null)
                {
                    if (IsMailListVisible)
                    {
                        CurrentFolderTitleLabel.Text = localFolder.Name;
                        await RefreshSelectedLocalFolderAsync();
                    }
                }
                else
                {
                    // A selected local folder that no longer exists falls back to the remote
                    // inbox.
                    _selectedLocalFolderId = null;
                    _selectedFolderId = "inbox";
                    if (IsMailListVisible)
                    {
                        CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName(_selectedFolderId);
                        if (BindingContext is InboxViewModel remoteViewModel)
                            remoteViewModel.SetFolder(_selectedFolderId);
                    }
                }
            }
            // Visibility is rechecked after the month rebuild, because the awaits can span a panel
            // close.
            if (_isCalendarOpen && CalendarPanel.IsVisible
                && CloudAccountService.Current.CalendarChanged)
            {
                await BuildCalendarMonthAsync();
                if (_isCalendarOpen && CalendarPanel.IsVisible)
                    await LoadSelectedCalendarDayAsync();
            }
            // If accounts didn't change, one lighter refresh is enough: counts when rules changed,
            // otherwise home when the calendar changed.
            if (!CloudAccountService.Current.MailAccountsChanged)
            {
                if (CloudAccountService.Current.MailRulesChanged)
                    await UpdateFolderCountsAsync();
                else if (CloudAccountService.Current.CalendarChanged)
                    await RefreshHomeAsync();
                return;
            }

            var accounts = await _credentialService.GetAccountsAsync();
            var remoteIds = accounts.Select(a => a.AccountId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Accounts missing from storage are marked disconnected, and accounts still present
            // are cleared from that map.
            foreach (var account in _connectedAccounts.Where(a => !remoteIds.Contains(a.AccountId)))
                _disconnectedAccounts[account.AccountId] = 0;
            foreach (var account in accounts) _disconnectedAccounts.TryRemove(account.AccountId, out _);
            // ToList snapshots the services before they are disposed, then the map is cleared and
            // idle watching restarts from the fresh account rows.
            foreach (var service in _idleServices.Values.ToList()) await service.DisposeAsync();
            _idleServices.Clear();
            await RefreshAccountRowsAsync();
            await UpdateFolderCountsAsync();
            await RefreshAndRestartIdleAsync();
        });
    }

    private async Task OpenCalendarSyncSettings()
    {
        await OpenCalendarConnections(true);
        // The null-conditional allows for the host not being set after opening.
        _calendarConnectionsHost?.Open(new Views.CalendarSyncSettingsPage(_calendarService));
    }

    private async Task SyncCalendarForegroundAsync()
    {
        // The flag stops overlapping runs, and the visibility checks skip sync when nobody is
        // viewing.
        if (_calendarSyncRunning || !_isWindowActive || !_isCalendarOpen || !CalendarPanel.IsVisible) return;
        _calendarSyncRunning = true;
        // If the background version changes during sync, the calendar is not rebuilt.
        long version = AppLock.BackgroundVersion;
        try
        {
            if (!(await _calendarService.GetSyncOptionsAsync()).Automatic) return;
            // Checked again because the options lookup awaited.
            if (!_isWindowActive || !_isCalendarOpen || !CalendarPanel.IsVisible) return;
            await _calendarService.SynchronizeAsync(_mailLifetimeCancellation.Token);
            if (_isCalendarOpen && _isWindowActive && version == AppLock.BackgroundVersion)
            {
                await BuildCalendarMonthAsync();
                await LoadSelectedCalendarDayAsync();
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally { _calendarSyncRunning = false; }
    }

    /// <summary>
    /// The argument is false for connected calendars and true for the settings entry.
    /// </summary>
    private async void OnConnectedCalendarsClicked(object? sender, EventArgs e) => await OpenCalendarConnections(false);
    private async void OnCalendarConnectionsSettingsClicked(object? sender, EventArgs e) => await OpenCalendarConnections(true);
}
