/*
 * Runs the main page's per-message actions (forwarding, moving, folder creation, spam, delete and
 * attachments) and its switching between the mail, calendar and settings panels. Message actions
 * resolve the provider settings and stored password from the message's provider name and account.
 * Changes go to the server through QueueMessageOperationAsync, and the message is removed from the
 * cache and UI only after that operation completes. Tab handlers share state: the open flags, the
 * selected message and folder, panel visibility and the detail column, and CloseMessageDetail
 * keeps these consistent. The calendar month picker uses a load version counter so that only the
 * latest load fills the picker.
 */
using System.Windows.Input;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// Builds the list of accounts that have both a nonblank email and a nonblank password, and
    /// skips any account missing either. With none it alerts and returns null. With exactly one it
    /// returns that account without asking. With more it shows an action sheet of emails and maps
    /// the choice back by position. Array.IndexOf returns the first match, so two accounts with the
    /// same email always resolve to the first.
    /// </summary>
    private async Task<(MailProviderSettings Provider, string Email, string Password)?> SelectComposeAccountAsync()
    {
        var accounts = new List<(MailProviderSettings Provider, string Email, string Password)>();
        // Credentials are read one account at a time, awaiting each email and password lookup in
        // turn.
        foreach (var provider in await _credentialService.GetAccountsAsync())
        {
            var email = await _credentialService.GetEmailAsync(provider);
            var password = await _credentialService.GetPasswordAsync(provider);
            if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password))
                accounts.Add((provider, email, password));
        }

        if (accounts.Count == 0)
        {
            await Views.AppDialogs.AlertAsync(this, L.Get("S0863"), L.Get("S1448"), L.Get("S0463"));
            return null;
        }
        if (accounts.Count == 1)
            return accounts[0];

        var options = accounts.Select(account => account.Email).ToArray();
        var title = L.Get("S1015");
        var cancel = L.Get("S0994");
        var selected = await Views.AppDialogs.ActionSheetAsync(this, title, cancel, null, options);
        // A cancel or any text not among the options gives index -1, so the method returns null
        // and the caller gets no account.
        var selectedIndex = Array.IndexOf(options, selected);
        return selectedIndex >= 0 ? accounts[selectedIndex] : null;
    }

    private async Task OnForwardRequestedAsync(MailMessageSummary message)
    {
        // The prefix check ignores case, so "FWD: Notes" is kept as it is, while "Re: Notes"
        // becomes "Fwd: Re: Notes". Forwarding starts with an empty recipient.
        var subject = message.Subject.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase)
            ? message.Subject
            : "Fwd: " + message.Subject;
        await OpenComposeAsync(message, string.Empty, subject, L.Get("S1091"), MailOperationService.RelatedMessageKind.Forward);
    }

    private async Task OpenComposeAsync(
        MailMessageSummary message,
        string recipient,
        string subject,
        string title,
        MailOperationService.RelatedMessageKind kind)
    {
        // Both demo messages and the demo account are blocked here, before any credential lookup.
        if (message.IsDemo || IsDemoAccount)
        {
            await ShowDemoReadOnlyAsync();
            return;
        }

        // Provider settings come from the message's provider name, with AccountEmail set to the
        // message's own account, so the lookup and compose page use that account.
        var provider = MailProviders.GetByProviderName(message.ProviderName) with { AccountEmail = message.AccountEmail };
        var password = await _credentialService.GetPasswordAsync(provider);
        // If no stored password exists, an alert is shown and the compose page is not opened.
        if (string.IsNullOrWhiteSpace(password))
        {
            await Views.AppDialogs.AlertAsync(this, L.Get("S0864"), L.Get("S1073"), L.Get("S0463"));
            return;
        }

        await Navigation.PushAsync(new Views.ComposeMailPage(
            provider,
            message.AccountEmail,
            password,
            recipient,
            subject,
            title,
            message,
            kind));
    }
    /// <summary>
    /// The menu's choice is found by comparing the returned text with the same L.Get keys used to
    /// build the sheet, so each branch must use the key that labelled its option.
    /// </summary>
    private async Task OnMessageSettingsRequestedAsync(MailMessageSummary message)
    {
        if (message.IsDemo)
        {
            await ShowDemoReadOnlyAsync();
            return;
        }

        // Move folders are preloaded before the sheet is shown, so they can be fetched while the
        // user chooses.
        PreloadMoveFolders();
        var action = await Views.AppDialogs.ActionSheetAsync(
            this,
            L.Get("S0360"),
            L.Get("S0994"),
            null,
            L.Get("S1081"),
            L.Get("S1480"),
            L.Get("S1082"),
            L.Get("S1572"));
        // A blank result or the cancel text ends the method with no change.
        if (string.IsNullOrWhiteSpace(action) || action == L.Get("S0994"))
            return;

        // Move is handled before the password lookup and has its own error handling, so it never
        // enters the BeginMailSync/EndMailSync bracket below.
        if (action == L.Get("S1081"))
        {
            try
            {
                await MoveMessageWithDialogAsync(message);
            }
            catch (Exception exception)
            {
                var error = await ErrorLogService.LogAsync(exception, "mail.message-move");
                await Views.AppDialogs.AlertAsync(this, L.Get("S1104"), error.DisplayText, L.Get("S0463"));
            }
            return;
        }

        var provider = MailProviders.GetByProviderName(message.ProviderName) with { AccountEmail = message.AccountEmail };
        var password = await _credentialService.GetPasswordAsync(provider);
        if (string.IsNullOrWhiteSpace(password))
        {
            await Views.AppDialogs.AlertAsync(this, L.Get("S0864"), L.Get("S1073"), L.Get("S0463"));
            return;
        }

        try
        {
            // EndMailSync in the finally block runs on every exit after this point, including the
            // early returns when a prompt or confirmation is cancelled.
            BeginMailSync();
            if (action == L.Get("S1480"))
            {
                var folderName = await Views.AppDialogs.PromptAsync(
                    this,
                    L.Get("S0883"),
                    L.Get("S0202"),
                    L.Get("S1476"),
                    L.Get("S0994"));
                if (string.IsNullOrWhiteSpace(folderName))
                {
                    return;
                }

                // The folder name is checked only for being nonblank; the confirmation text shows
                // the trimmed name.
                await _mailOperationService.CreateFolderAsync(provider, message.AccountEmail, password, folderName);
                await Views.AppDialogs.AlertAsync(this, L.Get("S0336"), L.F("S1048", folderName.Trim()), L.Get("S0463"));
                return;
            }

            if (action == L.Get("S1082"))
            {
                var spamConfirmation = await Views.AppDialogs.ConfirmWithOptionAsync(
                    this,
                    L.Get("S1082"),
                    L.Get("MailFilterSpamHint"),
                    L.Get("MailFilterOption"),
                    L.Get("S1082"),
                    L.Get("S0994"));
                if (!spamConfirmation.Accepted)
                {
                    return;
                }
                // The option checkbox saves a filter for the message before the move is queued, so
                // the filter is kept even if the operation later fails.
                if (spamConfirmation.Optional)
                {
                    await SaveActionFilterAsync(message, "spam");
                }
                // The message leaves the list only if the queued operation completed. The spam
                // folder is then reloaded from cache and synced without the refreshing indicator.
                if (await QueueMessageOperationAsync(provider, message, "spam"))
                {
                    await RemoveMessageLocallyAsync(message);
                    await LoadCachedAndSyncFolderAsync(provider, "spam", message.AccountEmail, password, showRefreshing: false);
                }
                return;
            }

            // Any choice that reached this point without matching move, create folder or spam is
            // treated as delete, which is the remaining option on the sheet.
            var deleteConfirmation = await Views.AppDialogs.ConfirmWithOptionAsync(
                this,
                L.Get("S1599"),
                L.Get("S1106") + "\n\n" + L.Get("MailFilterDeleteHint"),
                L.Get("MailFilterOption"),
                L.Get("S1572"),
                L.Get("S0994"));
            if (!deleteConfirmation.Accepted)
            {
                return;
            }
            if (deleteConfirmation.Optional)
            {
                await SaveActionFilterAsync(message, "delete");
            }
            if (await QueueMessageOperationAsync(provider, message, "delete"))
            {
                await RemoveMessageLocallyAsync(message);
            }
        }
        catch (Exception exception)
        {
            var error = await ErrorLogService.LogAsync(exception, "mail.message-action");
            await Views.AppDialogs.AlertAsync(this, L.Get("S1104"), error.DisplayText, L.Get("S0463"));
        }
        finally
        {
            EndMailSync();
        }
    }

    /// <summary>
    /// For a demo message, the demo account sees a fixed text as the attachment and other accounts
    /// get no response. Real attachments with a previewable file name open in the document viewer,
    /// and all others go to download.
    /// </summary>
    private async Task OnAttachmentRequestedAsync(MailMessageSummary message, MailAttachmentInfo attachment)
    {
        if (message.IsDemo)
        {
            if (IsDemoAccount)
            {
                await Views.AppDialogs.AlertAsync(this, "VelriLia-demo.txt", DemoAccountContent.AttachmentText, L.Get("S0463"));
            }
            return;
        }
        if (DocumentPreviewPolicy.Supports(attachment.FileName))
        {
            await RunDocumentUiAsync(() => OpenMailDocumentAsync(message, attachment));
            return;
        }
        await OnAttachmentDownloadRequestedAsync(message, attachment);
    }

    /// <summary>
    /// The whole download flow runs inside RunDocumentUiAsync. A missing password is raised as a
    /// DocumentPreviewException with code DOCUMENT-ACCOUNT instead of an alert.
    /// </summary>
    private Task OnAttachmentDownloadRequestedAsync(MailMessageSummary message, MailAttachmentInfo attachment) =>
        RunDocumentUiAsync(async () =>
        {
            // Demo messages are saved locally from demo content and never reach the credential
            // lookup or the download page.
            if (message.IsDemo)
            {
                await SaveDemoAttachmentAsync(message, attachment);
                return;
            }
            var provider = MailProviders.GetByProviderName(message.ProviderName) with
            {
                AccountEmail = message.AccountEmail
            };
            var password = await _credentialService.GetPasswordAsync(provider);
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new DocumentPreviewException("DOCUMENT-ACCOUNT", L.Get("S1165"));
            }

            await Navigation.PushAsync(new Views.AttachmentDownloadPage(
                provider,
                message.AccountEmail,
                password,
                message,
                attachment));
        });
    /// <summary>
    /// Enqueues one server operation for a message. Mark-read is left to a batched flush. Every
    /// other type is processed at once and reports whether it completed. The result decides whether
    /// callers remove the message locally.
    /// </summary>
    private async Task<bool> QueueMessageOperationAsync(
        MailProviderSettings provider,
        MailMessageSummary message,
        string operationType,
        string destinationFolder = "",
        bool showFailure = true)
    {
        var syncState = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId);
        // With no stored sync state for the folder, a UID validity of 0 is used.
        var uidValidity = syncState?.UidValidity ?? 0;
        // A message found by search carries the UID validity seen at search time. If that is
        // nonzero and differs from the folder's current value, its remote UID may not name the
        // same message, so the operation is refused.
        if (message.SearchUidValidity != 0 && message.SearchUidValidity != uidValidity)
        {
            throw new InvalidOperationException(L.Get("S1052"));
        }

        var operation = await _operationQueue.EnqueueAsync(new PendingMailOperation
        {
            AccountEmail = message.AccountEmail,
            ProviderKey = provider.Key,
            OperationType = operationType,
            FolderId = message.FolderId,
            RemoteUid = message.RemoteUid,
            UidValidity = uidValidity,
            DestinationFolder = destinationFolder,
            DeduplicationKey = $"{operationType}:{message.AccountEmail}:{message.FolderId}:{message.RemoteUid}:{destinationFolder}:{uidValidity}"
        });
        // Mark-read only asks the processor for a flush under the mail lifetime token and reports
        // success at once, without waiting for the server.
        if (operationType == "mark-read")
        {
            _queueProcessor.RequestReadFlush(_mailLifetimeCancellation.Token);
            return true;
        }
        // Other operations are processed right away by id. A failure alerts only when showFailure
        // is true, and it returns false either way.
        var completed = await _queueProcessor.ProcessOneAsync(operation.Id);
        if (!completed && showFailure)
        {
            await Views.AppDialogs.AlertAsync(this, L.Get("S0358"), L.Get("S1387"), L.Get("S0463"));
        }
        return completed;
    }

    /// <summary>
    /// Removes a message everywhere it is shown: the cache, matching assistant items, the inbox
    /// view model and the open detail. It then recounts folders and pops a message detail page if
    /// one is on top.
    /// </summary>
    private async Task RemoveMessageLocallyAsync(MailMessageSummary message)
    {
        await _mailCacheService.DeleteMessageAsync(message.AccountEmail, message.FolderId, message.RemoteUid);
        if (_assistantMailItems != null)
        {
            // Matches are copied with ToArray before removal, so the collection is not changed
            // while it is being enumerated.
            foreach (var item in _assistantMailItems
                .Where(item => item.AccountEmail == message.AccountEmail
                    && item.FolderId == message.FolderId
                    && item.RemoteUid == message.RemoteUid)
                .ToArray())
            {
                _assistantMailItems.Remove(item);
            }
        }
        if (BindingContext is InboxViewModel viewModel)
        {
            viewModel.RemoveMessage(message);
        }
        CloseMessageDetail();
        await UpdateFolderCountsAsync();
        if (Navigation.NavigationStack.LastOrDefault() is Views.MessageDetailPage)
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Resets the detail pane to empty. It closes any document detail first and cancels a pending
    /// body load.
    /// </summary>
    private void CloseMessageDetail(bool resizeWindow = true)
    {
        CloseDocumentDetail(false);
        _bodyLoadCancellation?.Cancel();
        // The version is incremented so it differs from any value captured before this close.
        _detailRequestVersion++;
        if (_selectedMessage != null)
        {
            _selectedMessage.IsSelected = false;
        }
        _selectedMessage = null;
        DesktopMessageDetail.Message = null;
        DesktopMessageDetail.IsVisible = false;
        // The right panel stays visible only for a calendar detail that is not shown inline.
        RightDetailPanel.IsVisible = _isCalendarDetailVisible && !UsesInlineCalendar;
        EmptyDetailState.IsVisible = false;
        DetailColumn.Width = new GridLength(0);
        // With the assistant open, the assistant layout owns the third pane. The method returns
        // here and skips the tablet layout and window resize.
        if (_isAssistantOpen)
        {
            SetAssistantThirdPane(false);
            LayoutAssistant();
            return;
        }
        ApplyTabletLayout();
        // Callers pass false to keep the window size. Calendar detail being visible also prevents
        // shrinking.
        if (resizeWindow && !_isCalendarDetailVisible)
        {
            ResizeDesktopWindow(false);
        }
    }

    /// <summary>
    /// When the assistant is open, the caller's flag is replaced by whether assistant results
    /// exist. Resizing happens only on desktop with a window, and tablet mode always uses the
    /// tablet pane width.
    /// </summary>
    private void ResizeDesktopWindow(bool showDetail)
    {
        if (_isAssistantOpen)
        {
            showDetail = _assistantResults != null;
        }
        if (DeviceInfo.Current.Idiom != DeviceIdiom.Desktop || Window == null)
        {
            return;
        }
        WindowsWindowState.ResizeAutomatically(DisplayFormatSettings.IsTablet
            ? TabletPaneWidth
            : showDetail ? ExpandedDesktopWidth : MobilePaneWidth);
    }

    private double DesktopListWidth()
    {
        // In tablet mode the list takes 34% of the page width, clamped to 340..420. For example,
        // 1000 gives 340, 1200 gives 408 and 1500 gives 420.
        if (DisplayFormatSettings.IsTablet && Width > 0)
            return Math.Clamp(Width * 0.34, 340, 420);
        // Before layout the width is not positive, so the mobile pane width is used. After layout
        // it is capped at the page width.
        return Width > 0 ? Math.Min(MobilePaneWidth, Width) : MobilePaneWidth;
    }

    /// <summary>
    /// Other modes are left first and the message detail is closed without resizing the window. The
    /// calendar panel is then shown, and a remembered calendar detail is reopened before the month
    /// and selected day are loaded.
    /// </summary>
    private async void OnCalendarTabTapped(object sender, TappedEventArgs e)
    {
        DiagnosticTrail.Record(DiagnosticAction.OpenCalendar);
        LeaveAssistant();
        LeaveDocuments();
        _isCalendarOpen = true;
        _isMoreOpen = false;
        MorePanel.IsVisible = false;
        MailPanel.IsVisible = false;
        CloseMessageDetail(false);
        CalendarPanel.IsVisible = true;
        SyncCalendarForegroundAsync();
        SetCalendarModeAppearance();
        if (_rememberCalendarDetail)
        {
            OpenCalendarDetail();
        }
        await BuildCalendarMonthAsync();
        await LoadSelectedCalendarDayAsync();
    }

    private async void OnMailTabTapped(object sender, TappedEventArgs e)
    {
        // This guard drops taps that arrive while an earlier open is still running. The flag is
        // cleared in finally, so a failure cannot leave it set.
        if (_openingMailTab)
        {
            return;
        }
        _openingMailTab = true;
        try
        {
            // Only a tap gesture made while the mail list is already visible resets to the inbox.
            // Other callers keep the current folder and search.
            var resetToInbox = sender is TapGestureRecognizer && IsMailListVisible;
            await OpenMailTabAsync(resetToInbox);
        }
        catch (Exception exception)
        {
            // Failures are logged and not rethrown, because this is an async void handler.
            DiagnosticTrail.Record(DiagnosticAction.UiOperationFailed);
            await ErrorLogService.LogAsync(exception, "ui.navigation.mail");
        }
        finally
        {
            _openingMailTab = false;
        }
    }

    private async Task OpenMailTabAsync(bool resetToInbox = false)
    {
        using var timing = PerformanceTrace.Measure(PerformanceOperation.MailNavigation);
        DiagnosticTrail.Record(DiagnosticAction.OpenMail);
        // The reset clears search, the unread, flagged and attachment filters and any local
        // folder, and selects the inbox.
        if (resetToInbox)
        {
            _searchCancellation?.Cancel();
            SearchEntry.Unfocus();
            SearchEntry.Text = string.Empty;
            SearchHeader.IsVisible = false;
            InboxHeader.IsVisible = true;
            FolderMenuPanel.IsVisible = false;
            _selectedLocalFolderId = null;
            _selectedFolderId = "inbox";
            if (BindingContext is InboxViewModel resetViewModel)
            {
                resetViewModel.ClearSearch();
                resetViewModel.OnlyUnread = false;
                resetViewModel.OnlyFlagged = false;
                resetViewModel.OnlyAttachments = false;
                resetViewModel.SetFolder("inbox");
            }
        }
        // A home mail scope replaces the folder title. When a scope was active the title is
        // rebuilt from the selected folder, and the scope is then cleared.
        if (_homeMailScope != null)
        {
            CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName(_selectedFolderId);
        }
        _homeMailScope = null;
        ApplyMailAccountVisibility();
        LeaveAssistant();
        LeaveDocuments();
        _isCalendarOpen = false;
        _isMoreOpen = false;
        CloseMessageDetail();
        CloseCalendarDetail();
        CalendarEntryEditorPanel.IsVisible = false;
        CalendarMonthPickerPanel.IsVisible = false;
        CalendarPanel.IsVisible = false;
        MorePanel.IsVisible = false;
        MailPanel.IsVisible = true;

        if (_selectedLocalFolderId is { } localId)
        {
            var folder = (await _mailRuleService.GetFoldersAsync()).FirstOrDefault(item => item.Id == localId);
            // The list can be hidden while the folder lookup is awaited. In that case the method
            // stops before reloading.
            if (!IsMailListVisible)
            {
                return;
            }
            // A local folder that no longer exists falls back to the inbox.
            if (folder == null)
            {
                _selectedLocalFolderId = null;
                _selectedFolderId = "inbox";
            }
            else
            {
                CurrentFolderTitleLabel.Text = folder.Name;
            }
        }
        if (_selectedLocalFolderId == null)
        {
            CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName(_selectedFolderId);
            if (BindingContext is InboxViewModel viewModel)
            {
                viewModel.SetFolder(_selectedFolderId);
            }
        }
        DiagnosticTrail.Record(DiagnosticAction.MailVisibilityChanged);
        DiagnosticTrail.Record(DiagnosticAction.MailCacheReloadStart);
        await ReloadSelectedFolderFromCacheAsync();
        await RefreshMarkAllReadBannerAsync();
        if (FolderMenuPanel.IsVisible)
        {
            await RefreshLocalFolderMenuAsync(refreshBadge: true);
        }
        // Foreground mail connections are started without awaiting, after the cached folder has
        // been reloaded.
        EnsureForegroundMailConnectionsAsync();
        DiagnosticTrail.Record(DiagnosticAction.MailCacheReloadEnd);
        // The completion entry is queued on the dispatcher, so it is recorded after the work
        // already queued there.
        Dispatcher.Dispatch(() => DiagnosticTrail.Record(DiagnosticAction.MailNavigationComplete));
    }

    private void OnMoreTabTapped(object sender, TappedEventArgs e)
    {
        DiagnosticTrail.Record(DiagnosticAction.OpenSettings);
        LeaveAssistant();
        LeaveDocuments();
        _isMoreOpen = true;
        _isCalendarOpen = false;
        CloseMessageDetail();
        CloseCalendarDetail();
        CalendarEntryEditorPanel.IsVisible = false;
        CalendarMonthPickerPanel.IsVisible = false;
        CalendarPanel.IsVisible = false;
        MailPanel.IsVisible = false;
        MorePanel.IsVisible = true;
        ShowSettingsDirectory();
        RefreshGeneralSettings();
        // The tablet settings layout opens the general section at once, instead of showing only
        // the directory.
        if (UsesTabletSettingsLayout)
        {
            OpenSettingsSectionAsync("general");
        }
    }

    private async void OnSaveMailCacheSettings(object sender, EventArgs e)
    {
        // Both values must parse and fall in range before either is saved. Megabytes must be
        // 50..10240, so "40" or "abc" is rejected and neither setting changes.
        if (!int.TryParse(CacheMaximumMegabytesEntry.Text, out var maximumMegabytes)
            || maximumMegabytes < 50 || maximumMegabytes > 10240)
        {
            CacheSettingsStatusLabel.Text = L.Get("S1615");
            return;
        }
        // Message count must be 100..500000.
        if (!int.TryParse(CacheMaximumMessagesEntry.Text, out var maximumMessages)
            || maximumMessages < 100 || maximumMessages > 500000)
        {
            CacheSettingsStatusLabel.Text = L.Get("S1613");
            return;
        }
        MailCacheSettings.MaximumMegabytes = maximumMegabytes;
        MailCacheSettings.MaximumMessages = maximumMessages;
        CacheSettingsStatusLabel.Text = L.Get("S1273");
        // New limits are enforced right away, and the status label changes before and after the
        // enforcement finishes.
        await EnforceMailCacheLimitsAsync();
        CacheSettingsStatusLabel.Text = L.Get("S0935");
        await RefreshMailDiagnosticsAsync();
    }

    private async void OnClearErrorLogClicked(object sender, EventArgs e)
    {
        // The error log is cleared only when the dialog is accepted.
        if (!await Views.AppDialogs.AlertAsync(this, L.Get("S1033"), L.Get("S0163"), L.Get("S1030"), L.Get("S0994")))
        {
            return;
        }
        await ErrorLogService.ClearAsync();
        await RefreshMailDiagnosticsAsync();
    }

    private async Task ReloadSelectedFolderFromCacheAsync()
    {
        await LoadMailWindowAsync(showRefreshing: false);
    }

    private async void OnPreviousMonthTapped(object sender, TappedEventArgs e)
    {
        _displayedCalendarMonth = _displayedCalendarMonth.AddMonths(-1);
        // The selected date moves to the newly displayed month value, so the day view follows the
        // month change.
        _selectedCalendarDate = _displayedCalendarMonth;
        await BuildCalendarMonthAsync();
        await LoadSelectedCalendarDayAsync();
    }

    private async void OnCalendarMonthTitleTapped(object sender, TappedEventArgs e)
    {
        _calendarMonthPickerYear = _displayedCalendarMonth.Year;
        CalendarMonthPickerPanel.IsVisible = true;
        await LoadCalendarMonthPickerAsync();
    }

    private void OnCloseCalendarMonthPicker(object sender, TappedEventArgs e)
    {
        CalendarMonthPickerPanel.IsVisible = false;
    }

    private async void OnPreviousCalendarPickerYear(object sender, TappedEventArgs e)
    {
        // Years are kept within 1..9999, the range DateTime supports, so building dates from the
        // picker year cannot go out of range.
        if (_calendarMonthPickerYear <= 1)
        {
            return;
        }
        _calendarMonthPickerYear--;
        await LoadCalendarMonthPickerAsync();
    }

    private async void OnNextCalendarPickerYear(object sender, TappedEventArgs e)
    {
        if (_calendarMonthPickerYear >= 9999)
        {
            return;
        }
        _calendarMonthPickerYear++;
        await LoadCalendarMonthPickerAsync();
    }

    private async Task LoadCalendarMonthPickerAsync()
    {
        // Each load takes a new version and reads the year before awaiting. If another load starts
        // during the await, this one stops without touching the picker.
        var loadVersion = ++_calendarMonthPickerLoadVersion;
        var year = _calendarMonthPickerYear;
        CalendarMonthPickerYearLabel.Text = year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var counts = await _calendarService.GetMonthEntryCountsAsync(year);
        if (loadVersion != _calendarMonthPickerLoadVersion)
            return;
        var culture = L.Culture;
        CalendarMonthPickerCollection.ItemTemplate ??= new DataTemplate(new CalendarMonthTemplate(this).CreateContent);
        // DateTimeFormat.MonthNames has 13 entries, with a last one that is empty for twelve-month
        // calendars. Take(12) drops it, and month numbers are 1-based positions.
        CalendarMonthPickerCollection.ItemsSource = culture.DateTimeFormat.MonthNames.Take(12).Select((name, index)
            => new CalendarMonthOption
            {
                Month = index + 1,
                Title = name,
                EventCount = counts.ElementAtOrDefault(index)
            }).ToList();
    }

    private async void OnCalendarMonthSelected(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not CalendarMonthOption option)
        {
            return;
        }
        // The selected day is clamped to the target month's length. For example, day 31 moving to
        // February 2024 becomes 29, while the displayed month always starts on the 1st.
        var day = Math.Min(_selectedCalendarDate.Day, DateTime.DaysInMonth(_calendarMonthPickerYear, option.Month));
        _selectedCalendarDate = new DateTime(_calendarMonthPickerYear, option.Month, day);
        _displayedCalendarMonth = new DateTime(_calendarMonthPickerYear, option.Month, 1);
        CalendarMonthPickerPanel.IsVisible = false;
        await BuildCalendarMonthAsync();
        await LoadSelectedCalendarDayAsync();
    }
}
