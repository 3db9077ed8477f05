using System.Collections.Concurrent;
using System.Net.Mail;
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace VelriLia;

/// <summary>
///     The actual user-facing application interface.
/// </summary>
public partial class MainPage : ContentPage
{
    private void RefreshUpdateState()
    {
        // Once the mail lifetime token is cancelled, update notifications no longer touch the
        // page's labels.
        if (_mailLifetimeCancellation.IsCancellationRequested)
            return;
        var update = AppUpdateService.Current;
        SettingsUpdateAvailableLabel.Text = L.F("S0418", update.AvailableVersion);
        SettingsUpdateAvailableLabel.IsVisible = update.Available;
        StartupUpdateTitle.Text = L.F("S0880", update.AvailableVersion);
        // The startup banner needs both an available update and a pending startup offer, so
        // dismissing the offer hides it while the settings label stays visible.
        StartupUpdateBanner.IsVisible = update.Available && update.StartupOffer;
        // Clamps the banner to the page width minus a 28-unit margin, capped at 374 and never
        // below 1. Example: width 300 gives 272; width 500 gives 374; width 0 gives 1.
        StartupUpdateBanner.WidthRequest = Math.Max(1, Math.Min(374, Width - 28));
    }


    private void OnDismissStartupUpdate(object sender, EventArgs e)
        => AppUpdateService.Current.DismissStartupOffer();

    private async void OnOpenStartupUpdate(object sender, EventArgs e)
    {
        // Dismissing before the modal opens means the startup banner does not come back after the
        // update page closes, whatever happens there.
        AppUpdateService.Current.DismissStartupOffer();
        await Navigation.PushModalAsync(new AppUpdatesPage());
    }

    /// <summary>
    /// A desktop idiom running with the tablet display format does not count as desktop
    /// presentation.
    /// </summary>
    private static bool UsesDesktopPresentation
        => DeviceInfo.Current.Idiom == DeviceIdiom.Desktop && !DisplayFormatSettings.IsTablet;

    public MainPage()
    {
        _settingsTitle = DocumentUi.PageTitle(L.Get("S0696"));
        _cloudConnections = new CloudConnectionsSettingsView();
        _settingsSplitDivider = new BoxView { IsVisible = false, WidthRequest = 1, HorizontalOptions = LayoutOptions.Fill };
        _embeddedSettingsHost = new ContentView { IsVisible = false };
        _settingsTabletHeaderHost = new ContentView { IsVisible = false };
        _settingsTabletTitle = DocumentUi.PageTitle(L.Get("S0696"));
        _startupSection = "mail";
        _assistantOwner = "";
        _assistantClient = new AssistantClient();
        _assistantHistory = new AssistantHistoryService();
        _assistantHistoryCards = new Dictionary<AssistantRequestCard, AssistantHistoryEntry>();
        _assistantHistoryOwner = "";
        _bulkSelection = new Dictionary<string, MailMessageSummary>();
        _antivirusInFlight = new HashSet<string>();
        // At most two antivirus scans run at the same time.
        _antivirusWorkers = new SemaphoreSlim(2, 2);
        _bulkCount = DocumentUi.Text(string.Empty, 14, true);
        _bulkStatus = DocumentUi.Text(string.Empty, 12, false, true);
        _bulkProgress = new ProgressBar { IsVisible = false, ProgressColor = Color.FromArgb("#00D9F5") };
        _bulkUndoMoves = new List<BulkMailService.UndoMove>();
        _calendarGroupId = "";
        _viewedCalendarGroup = "";
        _calendarGroupFilter = "all";
        _selectedProviderKey = MailProviders.Yandex.Key;
        _connectedAccounts = Array.Empty<MailProviderSettings>();
        _disconnectedAccounts = new ConcurrentDictionary<string, byte>();
        _managedMailFolderName = string.Empty;
        _timedCalendarEntries = Array.Empty<CalendarEntryOccurrence>();
        _cleanupEstimate = new MailCacheService.CleanupEstimate(0, 0);
        _selectedFolderId = "inbox";
        _helpOrigin = "settings";
        _homeSnapshot = new UiRenderSnapshot();
        _mailLifetimeCancellation = new CancellationTokenSource();
        _selectedCalendarDate = DateTime.Today;
        _calendarMonthPickerYear = DateTime.Today.Year;
        // Accounts are compared ignoring case, so addresses that differ only in letter case share
        // one entry.
        _mailBodyPrefetchAccounts = new(StringComparer.OrdinalIgnoreCase);
        _imapMailService = new ImapMailService();
        _mailOperationService = new MailOperationService();
        _mailCacheService = new MailCacheService();
        _mailRuleService = new MailRuleService();
        _mailDraftService = new MailDraftService();
        _credentialService = new MailCredentialService();
        _operationQueue = new MailOperationQueueService();
        _queueProcessor = new MailQueueProcessor();
        _mailAutomation = new MailAutomationRuleService(null);
        _bulkCreatedFilters = new List<MailAutomationRule>();
        _calendarService = new CalendarService(null);
        _idleServices = new ConcurrentDictionary<string, ImapIdleService>(StringComparer.OrdinalIgnoreCase);
        _mailSyncLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        _changingMailFlags = new HashSet<string>();
        _mailWindows = new Dictionary<string, MailWindow>(StringComparer.OrdinalIgnoreCase);
        _mailRetryResults = new Dictionary<string, string>();
        _soundInitializedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Search results are capped at 500 entries.
        _searchResultLimit = 500;
        _expandedSenders = new HashSet<string>();
        _senderRows = new ObservableRangeCollection<object>();
        _observedSenderMessages = new HashSet<MailMessageSummary>();
        _senderGroups = Array.Empty<MailSenderGroup>();
        _displayedCalendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _moveFolderRefreshes = new Dictionary<string, Task<IReadOnlyList<string>>>(StringComparer.OrdinalIgnoreCase);
        _startupLoading = new StartupLoadingView { ZIndex = 1000 };
        // These gates each admit a single holder, so foreground mail connections, and resume
        // syncs, never overlap themselves.
        _foregroundMailConnectionGate = new SemaphoreSlim(1, 1);
        _resumeSyncGate = new SemaphoreSlim(1, 1);
        // All fields above are set before InitializeComponent and the Initialize calls, which may
        // read them.
        InitializeComponent();
        InitializeMailSearch();
        // The loading view is added after the XAML content and has ZIndex 1000, so it draws above
        // everything until it is finished.
        PageRoot.Add(_startupLoading);
        InitializeErrorBanner();
        InitializeCalendarLayout();
        InitializeDocuments();
        InitializeAssistant();
        InitializeHome();
        InitializeHelp();
        InitializeSettingsDirectory();
        MailNotificationSettings.Changed += () => _ = RefreshNotificationBadgeAsync();
        CalendarRecurrencePicker.ItemsSource = new[] { L.Get("S0937"), L.Get("S1330"), L.Get("S0548"), L.Get("S0550"), L.Get("S0549") };
        // Index 0 is the first recurrence option in the list above.
        CalendarRecurrencePicker.SelectedIndex = 0;
        // Display colors as readable names rather than opaque hex values; the
        // stored setting still contains the exact calendar color code.
        CalendarColorPicker.ItemsSource = CalendarColors.Select(color => color.Name).ToArray();
        CalendarColorPicker.SelectedIndex = 0;
        EnableClickableFeedback(this);
        BindingContext = new InboxViewModel { RefreshRequestedAsync = RefreshConnectedAccountsAsync };
        InitializeMailPaging();
        InitializeBulkActions();
        InitializeSenderGroups();
        InitializeMailRecovery();
        // Restart the account icon animation whenever the mail panel becomes visible.
        MailPanel.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName != IsVisibleProperty.PropertyName) return;
            RestartAccountIconAnimation();
            // Rows skipped while the list was hidden (a grouping change in settings) are rebuilt.
            QueueSenderRebuild();
        };
        DesktopMessageDetail.SettingsRequested += OnMessageSettingsRequestedAsync;
        DesktopMessageDetail.ReplyRequested += OnReplyRequestedAsync;
        DesktopMessageDetail.ForwardRequested += OnForwardRequestedAsync;
        DesktopMessageDetail.AttachmentRequested += OnAttachmentRequestedAsync;
        DesktopMessageDetail.AttachmentDownloadRequested += OnAttachmentDownloadRequestedAsync;
        Loaded += OnMainPageLoaded;
        // Sync the calendar every 2 min while the page is loaded.
        var calendarSyncTimer = Dispatcher.CreateTimer();
        calendarSyncTimer.Interval = TimeSpan.FromMinutes(2);
        calendarSyncTimer.Tick += (_, _) => _ = SyncCalendarForegroundAsync();
        // The timer runs only while the page is loaded and is restarted on every load.
        Loaded += (_, _) => calendarSyncTimer.Start();
        Unloaded += (_, _) => calendarSyncTimer.Stop();
        // Repaint the explicit per-element theme colors whenever the theme changes.
        Loaded += (_, _) => { ThemeService.Changed += RefreshThemeColors; RefreshThemeColors(); };
        Unloaded += (_, _) =>
        {
            ThemeService.Changed -= RefreshThemeColors;
            DiagnosticTrail.Record(DiagnosticAction.MainUnloaded);
        };
        PrepareStartupSection();
        InitializeTabletLayout();
        // The most-requested sections are hosted now, so their first touch does not construct a
        // large page and all of its controls while the finger is moving.
        foreach (var section in new View[] { MorePanel, CalendarPanel, DesktopMessageDetail, AssistantChat, DocumentLibrary })
            DeferredSection.Prepare(section);
    }

    private async void OnMainPageLoaded(object sender, EventArgs e)
    {
        try
        {
            // Must be the first mail-module subscription. Off-process
            // notification activation uses this to tell the already-running UI
            // window which conversation Windows selected for the banner.
            // Each alternative action delegates directly to the same
            // OpenMessageAsync used by a normal list tap; keep no private copy
            // of account opening, unread, or cached-attachment logic here.
            AppCommands.OpenNotificationMessageRequested = (accountEmail, folderId, uid) => MainThread.InvokeOnMainThreadAsync(() =>
                MailCoordinator.OpenNotificationMessageRequestedAsync(accountEmail, folderId, uid));
            // Close the splash first. Everything below, including prewarming a
            // WebView and reading the local mail cache, can proceed without
            // blocking the first visible frame. Navigation-suspension save
            // remains a protected service contract, independent of UI warmup.
            _startupLoading.Finish();
            // Loaded comes again each time the page returns to the window (after a pushed page is
            // popped); the start section, cloud sync and measurements begin only on the first.
            if (!_startupSectionOpened)
            {
                _startupSectionOpened = true;
                OpenStartupSection();
                StartCloudSync();
                _ = DocumentCloudIndex.WarmStartupAsync();
                PerformanceDiagnostics.Initialize();
            }
            DesktopCommandBar.SaveRequested += OnComposeSaveRequested;
            DesktopCommandBar.AttachRequested += OnComposeAttachRequested;
            DesktopCommandBar.SendRequested += OnComposeSendRequested;
            DesktopCommandBar.RemoveAccountRequested += OnComposeRemoveAccountRequested;
            DesktopCommandBar.SelectionChanged += OnMailCommandSelectionChanged;
            DesktopCommandBar.FrameCompleted += OnDesktopMailFrameCompleted;
            // The legacy flags seed the preference, then the stored model replaces it, and the
            // result is saved straight back. Example: mail_message_open_mode 1 sets the legacy
            // open flag, and any other value clears it.
            var mailUxPreference = DesktopMailUxPreferenceFactory.FromLegacyFlags(
                Preferences.Default.Get("mail_desktop_rich_text", false),
                Preferences.Default.Get("mail_message_open_mode", 0) == 1);
            mailUxPreference.Replace(MailUxPreferenceStore.Load());
            _desktopMailUxPreference = mailUxPreference;
            MailUxPreferenceStore.SaveSilently(_desktopMailUxPreference);
            // This handler is subscribed inside Loaded and is never removed, so every load adds
            // one more subscription.
            MailUxPreferenceRouter.Changed += model =>
            {
                _desktopMailUxPreference?.Replace(model);
                // Outside the Mail module nothing is listening to the preference, so
                // redraw the ribbon for the next visit from the same source that
                // produced the mailbox layout.
                if (!ReferenceEquals(CurrentMailSectionKey, this))
                {
                    MailControls.ApplyUxState(DesktopCommandBar, DesktopMessageDetail, MailState.ForSection(CurrentMailSectionKey));
                    return;
                }
                // Publish without awaiting JavaScript.
                MailComposeCoordinator.PublishDesktopOptions(_desktopMailUxPreference);
                var composePage = Navigation.NavigationStack.LastOrDefault() as ComposeMailPage;
                if (composePage == null)
                {
                    // Ordinary mailbox-state notifications must not attach columns
                    // or replace toolbar presentation while no compose page owns the
                    // shared WebView editor.
                    _ = RefreshNotificationBadgeAsync();
                    return;
                }
                ApplyMailUxState(composePage);
                // The returned task is not awaited, so a failure here does not reach the
                // surrounding try.
                composePage.View.SynchronizeMailComposeEditorHostAsync(model);
            };
            // Startup arguments are handled before the mail sync starts.
            if (_initialStartArguments.Length > 0)
                await HandleStartupArgumentsAsync(_initialStartArguments);

            // Sync every connected account on startup. One unreachable account (timeout)
            // must not block syncing the others, so this runs independently of demo boot.
            var connectedAccounts = _credentialService.ConnectedAccounts().ToArray();
            // Task.Run keeps the sync off the UI thread. The task is not awaited, so the list can
            // render from cache while the network work runs.
            var startupSync = Task.Run(() => RunStartupSyncSafelyAsync(connectedAccounts));
            try
            {
                await SendersViewAsync(new InboxViewModel { RefreshRequestedAsync = RefreshConnectedAccountsAsync });
            }
            catch (Exception exception)
            {
                var unexpected = await ErrorLogService.LogAsync(exception, "mail.startup-render", null, true);
                await AppDialogs.AlertAsync(this, L.Get("S1104"), unexpected.DisplayText, L.Get("S0463"));
            }

            // Hydration runs after the first render, so the render above does not see the new
            // _connectedAccounts value.
            _connectedAccounts = connectedAccounts.Select(account => DemoAccounts.Hydrate(account.Provider, account.Email, account.Password)).ToArray();

            // An unreadable credential store is not silently treated as "no mail";
            // show the credential-repair state instead.
            if (CredentialService.HasUnreadableStores)
                SyncSpecialFolders(Array.Empty<MailProviderSettings>(), accountState: MailAccountPresentationState.CredentialStoreUnreadable);
            else if (connectedAccounts.Length > 0)
                SyncSpecialFolders(connectedAccounts.Select(account => account.Provider));

            _ = RefreshNotificationBadgeAsync();
            RestartAccountIconAnimation();
            // The sent-folder migration starts 2 seconds after load, behind startup rendering; its
            // task is discarded.
            _ = Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(2), () => _ = MigrateOutgoingFoldersToSentAsync());
        }
        catch (Exception exception)
        {
            var startup = await ErrorLogService.LogAsync(exception, "startup.mainpage-loaded", null, true);
            await AppDialogs.AlertAsync(this, L.Get("S1104"), startup.DisplayText, L.Get("S0463"));
        }
    }

    private async Task RunStartupSyncSafelyAsync(IReadOnlyList<(MailProviderSettings Provider, string Email, string Password)> connectedAccounts)
    {
        try
        {
            await SynchronizeStartupAccountsAsync(connectedAccounts);
        }
        catch (Exception exception)
        {
            await ErrorLogService.LogAsync(exception, "mail.startup-sync", null, true);
        }
    }

    private async Task SynchronizeStartupAccountsAsync(IReadOnlyList<(MailProviderSettings Provider, string Email, string Password)> connectedAccounts)
    {
        // Queued mail operations that are due are processed before any folder is synced.
        await _queueProcessor.ProcessDueAsync();
        // Accounts sync in parallel. Each failure is logged for its own provider and does not stop
        // the others, and an account with a blank password is skipped.
        await Task.WhenAll(connectedAccounts.Select(async account =>
        {
            var (provider, email, password) = account;
            if (string.IsNullOrWhiteSpace(password))
                return;
            MailAccountHealth.Saved(provider, email, password);
            try
            {
                await SyncAllFoldersAsync(provider, email, password, false, true);
                // IDLE starts only after that account's full sync has succeeded.
                StartIdle(provider, email, password);
            }
            catch (Exception exception)
            {
                await ErrorLogService.LogAsync(exception, "mail.startup-sync." + provider.Key, null, true);
            }
        }));
        // These steps run only after every account has finished or failed, so counts, list
        // refresh, cache maintenance and periodic sync all see the combined result.
        await UpdateFolderCountsAsync();
        // Reload the selected message list page once all accounts have synced.
        await RefreshCurrentMessageListAfterSyncAsync();
        await _mailCacheService.RunLightMaintenanceAsync();
        await EnforceMailCacheLimitsAsync();
        // Periodic sync starts last, so it never overlaps the startup sync pass.
        StartPeriodicSync();
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        // While the assistant is open it owns the layout, and the column and banner sizing below
        // is skipped.
        if (_isAssistantOpen)
        {
            LayoutAssistant();
            return;
        }
        if (SettingsSelectOverlay is not null)
            SettingsSelectOverlay.IsVisible = false;
        // Size changes also resize the startup card so it fits the new available width.
        if (StartupUpdateBanner is not null)
            StartupUpdateBanner.WidthRequest = Math.Max(1, Math.Min(374, Width - 28));
        if (CalendarGroupDialogCard is not null && Width > 0)
            CalendarGroupDialogCard.WidthRequest = Math.Max(1, Math.Min(520, Width - 40));
        // Desktop always uses the wide layout; WideLayoutBreakpoint only applies elsewhere.
        var isWide = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop || Width >= WideLayoutBreakpoint;
        _isWideLayout = isWide;
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop && DisplayFormatSettings.IsTablet)
        {
            ApplyTabletLayout();
        }
        else if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop)
        {
            // Keep the reading pane at a stable size independent of the
            // viewport-sized message list, which fills the remaining space.
            if (_activeDocumentViewer is not null)
            {
                // Keep the open document and the email list visible at the same time so
                // the mail can be checked without going back. Suspended only while the
                // document is expanded fullscreen, where nothing else fits anyway.
                ListColumn.Width = _documentFullScreen ? new GridLength(0) : new GridLength(DesktopListWidth());
                // Example: with a document open, the list keeps DesktopListWidth and the document
                // takes the rest; in fullscreen the list width is 0.
                DetailColumn.Width = GridLength.Star;
            }
            else if (_selectedMessage is null && !_isCalendarDetailVisible)
            {
                ListColumn.Width = new GridLength(DesktopListWidth());
                // With nothing selected, the detail column collapses to 0 so the list alone is
                // shown.
                DetailColumn.Width = new GridLength(0);
            }
            else
            {
                ListColumn.Width = new GridLength(DesktopListWidth());
                DetailColumn.Width = GridLength.Star;
            }
        }
        else
        {
            ListColumn.Width = GridLength.Star;
            // On non-desktop devices the detail column appears only in a wide layout with a
            // selected message; otherwise the list fills the page.
            DetailColumn.Width = isWide && _selectedMessage is not null ? GridLength.Star : new GridLength(0);
            ApplyTabletLayout();
        }
    }

    private async void OnMessageTapped(object sender, TappedEventArgs e)
    {
        var message = e.Parameter as MailMessageSummary;
        // Demo messages open only while the demo account is active.
        if (message is null || (message.IsDemo && !IsDemoAccount))
            return;
        // A foreground bulk operation owns the list while it runs.
        if (DateTime.UtcNow < _bulkSuppressTapUntil || _bulkBusy)
            return;
        if (_bulkSelection.Count > 0)
        {
            // While any messages are selected, a tap toggles selection instead of opening the
            // message.
            ToggleBulk(message);
            return;
        }
        try { await OpenMessageAsync(message); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Close the detail and, on phones, pop the message page that was
            // already pushed before reporting the failure.
            DiagnosticTrail.Record(DiagnosticAction.UiOperationFailed);
            var error = await ErrorLogService.LogAsync(exception, "mail.message.open", null, true);
            CloseMessageDetail(true);
            if (Navigation.NavigationStack.LastOrDefault() is MessageDetailPage)
                await Navigation.PopAsync();
            await AppDialogs.AlertAsync(this, L.Get("S1104"), error.DisplayText, L.Get("S0463"));
        }
    }

    private async Task OpenMessageAsync(MailMessageSummary message)
    {
        if (message.HasAntivirusThreat)
        {
            // Opening a message flagged by the antivirus scan needs explicit confirmation.
            var ignore = !await AppDialogs.AlertAsync(this, L.Get("AntivirusThreatOpenTitle"), L.Get("AntivirusThreatOpenWarning"), L.Get("AntivirusThreatOpenConfirm"), L.Get("S0994"));
            if (ignore)
                return;
        }
        CloseDocumentDetail();
        // Each open takes a new version number. A body load that finishes after a newer open sees
        // a different version and is dropped below.
        var requestVersion = ++_detailRequestVersion;
        // A sender expansion can still be loading headers on the shared queue when
        // the user opens a message. Body loading uses its own lane and must not wait
        // behind that unrelated automatic work.
        _bodyLoadCancellation?.Cancel();
        _bodyLoadCancellation?.Dispose();
        // The body load gets its own token with a 2-minute timeout and cancels the previous open's
        // load.
        _bodyLoadCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var bodyToken = _bodyLoadCancellation.Token;
        var wasMailDetailVisible = DesktopMessageDetail.IsVisible;
        if (_selectedMessage is not null)
            _selectedMessage.IsSelected = false;
        message.IsSelected = true;
        _selectedMessage = message;
        MessageDetailPage? detailPage = null;
        MessageDetailView detailView;
        // With the assistant open, the choice of pane follows desktop presentation; otherwise it
        // follows the wide layout. The desktop "open in window" option opens the message on its own page.
        if ((_isAssistantOpen ? UsesDesktopPresentation : _isWideLayout) && _desktopMailUxPreference?.OpenInWindow != true)
        {
            CloseCalendarDetail(false);
            // Only the first mail open should cause a column jump. Once the
            // reading pane is visible, replacing its message leaves the stable
            // split's geometry untouched.
            if (UsesDesktopPresentation && !wasMailDetailVisible && Width > 0)
                ListColumn.Width = new GridLength(DesktopListWidth());
            ResizeDesktopWindow(true);
            DetailColumn.Width = GridLength.Star;
            detailView = DesktopMessageDetail;
            detailView.BeginLoading();
            detailView.Message = message;
            DesktopMessageDetail.IsVisible = true;
            RightDetailPanel.IsVisible = true;
            EmptyDetailState.IsVisible = false;
            ApplyTabletLayout();
            if (_isAssistantOpen)
            {
                SetAssistantThirdPane(true);
                LayoutAssistant();
            }
        }
        else
        {
            detailPage = new MessageDetailPage(message, OnMessageSettingsRequestedAsync, OnReplyRequestedAsync, OnForwardRequestedAsync, OnAttachmentRequestedAsync, OnAttachmentDownloadRequestedAsync);
            detailView = detailPage.DetailView;
            detailView.BeginLoading();
            // On phones the page is pushed before the body loads, which is why the failure path in
            // OnMessageTapped may need to pop it.
            await Navigation.PushAsync(detailPage);
        }
        var loaded = message.BodyIsLoaded || await EnsureMessageBodyLoadedAsync(message, requestVersion, bodyToken);
        // Ignore a result superseded by a newer open or by a page that is no longer on top.
        if (requestVersion != _detailRequestVersion || (detailPage is not null && Navigation.NavigationStack.LastOrDefault() != detailPage))
            return;
        detailView.CompleteLoading(loaded);
        if (!loaded)
            return;
        var wasUnread = message.IsUnread;
        // Local unread state clears only after a successful load. The server is updated only for a
        // message with a server UID and an account address.
        message.IsUnread = false;
        if (BindingContext is InboxViewModel inbox)
            inbox.RefreshUnreadFilter();
        if (wasUnread && message.RemoteUid > 0 && !string.IsNullOrWhiteSpace(message.AccountEmail))
            MarkMessageAsReadAsync(message);
    }

    private async Task OnReplyRequestedAsync(MailMessageSummary message)
    {
        // Example: "RE: Plan" is kept as it is, and "Plan" becomes "Re: Plan".
        var subject = message.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? message.Subject : "Re: " + message.Subject;
        await OpenComposeAsync(message, message.SenderAddress, subject, L.Get("S0955"), MailOperationService.RelatedMessageKind.Reply);
    }

    private async void OnNewMailTapped(object sender, TappedEventArgs e)
    {
        if (IsDemoAccount)
        {
            await ShowDemoReadOnlyAsync();
            return;
        }
        try
        {
            var account = await SelectComposeAccountAsync();
            if (account is null)
                return;
            FolderMenuPanel.IsVisible = false;
            await Navigation.PushAsync(new ComposeMailPage(account.Value.Provider, account.Value.Email, account.Value.Password));
        }
        catch (Exception exception)
        {
            var error = await ErrorLogService.LogAsync(exception, "mail.compose.open", null, true);
            await AppDialogs.AlertAsync(this, L.Get("S1104"), error.DisplayText, L.Get("S0463"));
        }
    }

    private async void OnDraftsTapped(object sender, TappedEventArgs e)
    {
        // Drafts are loaded only when the user explicitly opens them.
        IReadOnlyList<MailDraft> drafts;
        try
        {
            drafts = await _mailDraftService.GetAllAsync();
        }
        catch (Exception exception)
        {
            var error = await ErrorLogService.LogAsync(exception, "mail.draft.list", null, true);
            await AppDialogs.AlertAsync(this, L.Get("S1674"), error.DisplayText, L.Get("S0463"));
            return;
        }
        if (drafts.Count == 0)
        {
            await AppDialogs.AlertAsync(this, L.Get("S1674"), L.Get("S1508"), L.Get("S0463"));
            return;
        }
        // Options are numbered so that titles which are the same still give distinct strings that
        // map back to an index.
        var options = drafts.Select((d, index) => $"{index + 1}. {d.DisplayTitle}").ToArray();
        var selected = await AppDialogs.ActionSheetAsync(this, L.Get("S1674"), L.Get("S0994"), null, options);
        // Cancel, or a choice that is not in the list, gives -1 and returns.
        var selectedIndex = Array.IndexOf(options, selected);
        if (selectedIndex < 0)
            return;
        var draft = drafts[selectedIndex];
        try
        {
            var provider = MailProviders.Get(draft.ProviderKey) with { AccountEmail = draft.AccountEmail };
            var password = await _credentialService.GetPasswordAsync(provider, null);
            if (string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException(L.Get("S0131"));
            // Reopening a relationship-draft follows its typed reference. No
            // HTML/body parsing or subject-prefix inference is involved.
            MailMessageSummary? sourceMessage = null;
            MailOperationService.RelatedMessageKind? relatedKind = null;
            // A draft links to a source message only when its kind is 0 or higher and it has a
            // UID. If the cached source is gone, the draft opens as a plain new message.
            if (draft.RelatedKind >= 0 && draft.SourceRemoteUid > 0)
            {
                sourceMessage = await _mailCacheService.GetMessageAsync(
                    draft.AccountEmail, draft.SourceFolderId, draft.SourceRemoteUid);
                if (sourceMessage is not null)
                    relatedKind = (MailOperationService.RelatedMessageKind)draft.RelatedKind;
            }
            FolderMenuPanel.IsVisible = false;
            var title = relatedKind switch
            {
                MailOperationService.RelatedMessageKind.Reply => L.Get("S0955"),
                MailOperationService.RelatedMessageKind.Forward => L.Get("S1091"),
                _ => L.Get("S1673")
            };
            await Navigation.PushAsync(new ComposeMailPage(provider, draft.AccountEmail, password, draft, sourceMessage, relatedKind, title));
        }
        catch (Exception exception)
        {
            var error = await ErrorLogService.LogAsync(exception, "mail.draft.open", null, true);
            await AppDialogs.AlertAsync(this, L.Get("S1673"), error.DisplayText, L.Get("S0463"));
        }
    }
}
