/*
 * Connects the document library, document viewer and document settings to loaders that import
 * files into DocumentService.Store from device paths, cloud accounts, mail attachments and
 * command-line paths, and also hosts calendar connections inside the More panel. Every loader goes
 * through OpenDocumentAsync, which builds one viewer, shows it in the desktop detail pane or on a
 * pushed page, and then lets the viewer run the loader to get the stored RecentDocument.
 * RunDocumentUiAsync wraps UI-started actions so that cancellation is ignored and other failures
 * are logged and shown in a dialog. The fields _activeDocumentViewer, _documentPage,
 * _documentFullScreen and _documentReturnsToMail describe the open document, and
 * CloseDocumentDetail resets them.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// Does nothing while any modal page is shown. The host is built and its handlers are attached
    /// only on the first call. Later calls reuse it, so `settings` decides, per call, whether
    /// closing the host goes back to the calendar settings section or to the calendar tab.
    /// </summary>
    private Task OpenCalendarConnections(bool settings)
    {
        if (Navigation.ModalStack.Count > 0)
            return Task.CompletedTask;

        OnMoreTabTapped(this, new TappedEventArgs(null));
        // The flag is kept in a field because the ExitRequested lambda below is created only once.
        // Capturing the `settings` parameter there would freeze the first call's value for every
        // later exit.
        _calendarConnectionsFromSettings = settings;
        if (_calendarConnectionsHost is null)
        {
            // Starts hidden with ZIndex 20 so that, once shown, it draws above the other MorePanel
            // children. It spans both rows from cell 0,0.
            _calendarConnectionsHost = new CalendarConnectionHost(this) { IsVisible = false, ZIndex = 20 };
            MorePanel.Add(_calendarConnectionsHost, 0, 0);
            Grid.SetRowSpan(_calendarConnectionsHost, 2);
            _calendarConnectionsHost.ExitRequested = () =>
            {
                _calendarConnectionsHost.IsVisible = false;
                SetSettingsHeaderVisible(true);
                if (_calendarConnectionsFromSettings)
                {
                    OpenSettingsSectionAsync("calendar");
                    return;
                }
                OnCalendarTabTapped(this, new TappedEventArgs(null));
            };
            // The host counts as active only while MorePanel and the host are both visible. This
            // is checked again whenever MorePanel's visibility changes and when the page has
            // loaded.
            MorePanel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "IsVisible")
                    _calendarConnectionsHost.SetActive(MorePanel.IsVisible && _calendarConnectionsHost.IsVisible);
            };
            Loaded += (_, _) =>
                _calendarConnectionsHost.SetActive(MorePanel.IsVisible && _calendarConnectionsHost.IsVisible);
        }

        _settingsSection = "calendar-connections";
        SettingsDirectory.IsVisible = false;
        SetSettingsHeaderVisible(false);
        _calendarConnectionsHost.IsVisible = true;
        _calendarConnectionsHost.Open(settings);
        return Task.CompletedTask;
    }

    private static bool IsDemoAccount =>
        DemoAccountContent.MatchesAccount(CloudAccountService.Current.IsSignedIn, CloudAccountService.Current.Email);

    private Task ShowDemoReadOnlyAsync() =>
        AppDialogs.AlertAsync(this, L.Get("DemoTitle"), L.Get("DemoReadOnly"), L.Get("S0463"));

    /// <summary>
    /// Does nothing unless the signed-in account is the demo account, the message is marked as
    /// demo, and the attachment belongs to that message. It writes fixed text to a uniquely named
    /// cache file (the "N" Guid format gives 32 hex digits), hands that file to the save flow under
    /// a fixed file name, and deletes it in finally even when saving fails.
    /// </summary>
    private async Task SaveDemoAttachmentAsync(MailMessageSummary message, MailAttachmentInfo attachment)
    {
        if (!IsDemoAccount || !message.IsDemo || !message.Attachments.Contains(attachment))
            return;

        var path = Path.Combine(ProfileStorage.CacheDirectory, $"demo-{Guid.NewGuid():N}.txt");
        try
        {
            await File.WriteAllTextAsync(path, DemoAccountContent.AttachmentText);
            await DocumentService.SaveAsync(path, "VelriLia-demo.txt");
        }
        finally
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    private void InitializeDocuments()
    {
        DocumentService.Store.MaximumMegabytes = DocumentService.CacheLimit;

        DocumentLibrary.PickRequested += () => RunDocumentUiAsync(PickDocumentAsync);
        DocumentLibrary.CloudOpenRequested += (account, item) =>
            RunDocumentUiAsync(() => OpenDocumentAsync(item.Name, token => DownloadCloudDocumentAsync(account, item, token)));
        DocumentLibrary.ShareRequested = ShareLibraryDocumentsAsync;
        // Takes the ProtectedHash value and the profile id when the upload page opens. The
        // per-document callback throws OperationCanceledException if the active profile has
        // changed in the meantime, so a document from one profile is never read under another.
        DocumentLibrary.UploadRequested = async documents =>
        {
            var protectedHash = DocumentService.Store.ProtectedHash;
            var profile = ProfileStorage.Id;
            var page = new DocumentCloudUploadPage(documents, async (document, token) =>
            {
                if (profile != ProfileStorage.Id)
                    throw new OperationCanceledException();

                var restored = await RestoreDocumentAsync(document, token);
                // Mail documents whose original file is still missing after restore are downloaded
                // again from the mail server before they are read.
                if (!File.Exists(DocumentService.Store.OriginalPath(restored)) && restored.FromMail)
                    restored = await DownloadDocumentAsync(restored, token);

                var path = DocumentService.Store.OriginalPath(restored);
                if (!File.Exists(path))
                    throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
                return File.OpenRead(path);
            });
            try
            {
                await Navigation.PushModalAsync(page);
                await page.Closed;
            }
            finally
            {
                // Puts back the ProtectedHash value taken before the modal opened, even when
                // pushing or awaiting the page throws. Restoring documents for upload therefore
                // leaves no changed value behind.
                DocumentService.Store.ProtectedHash = protectedHash;
            }
        };
        DocumentLibrary.OpenRequested += document =>
            RunDocumentUiAsync(() => OpenDocumentAsync(document.Name, token => RestoreDocumentAsync(document, token)));
        // Section names other than the four below are ignored.
        DocumentLibrary.NavigateRequested += section =>
        {
            switch (section)
            {
                case "mail":
                    OnMailTabTapped(this, new TappedEventArgs(null));
                    break;
                case "calendar":
                    OnCalendarTabTapped(this, new TappedEventArgs(null));
                    break;
                case "settings":
                    OnMoreTabTapped(this, new TappedEventArgs(null));
                    break;
                case "assistant":
                    OnAssistantTabTapped(this, new TappedEventArgs(null));
                    break;
            }
        };
        // The open viewer is stopped and closed before the cache is cleared, so it no longer shows
        // a cached file that is being removed.
        DocumentsSettingsContent.BeforeCacheClear += () => CloseDocumentDetail(true);
        DocumentsSettingsContent.HistoryChanged += () => RunDocumentUiAsync(DocumentLibrary.RefreshAsync);
    }

    /// <summary>
    /// Restores each document the same way the upload callback does, but with
    /// CancellationToken.None, so preparation cannot be cancelled. Files are prepared under a
    /// per-profile folder in the cache, with a limit of 512 × 1024 × 1024 = 536,870,912 bytes
    /// passed to PrepareAsync. ProtectedHash is restored in finally before the share sheet opens.
    /// </summary>
    private async Task ShareLibraryDocumentsAsync(IReadOnlyList<RecentDocument> documents)
    {
        var protectedHash = DocumentService.Store.ProtectedHash;
        IReadOnlyList<string> files;
        try
        {
            files = await DocumentShareFiles.PrepareAsync(
                Path.Combine(FileSystem.CacheDirectory, "sharing-root", "documents", ProfileStorage.Id),
                documents,
                async document =>
                {
                    var restored = await RestoreDocumentAsync(document, CancellationToken.None);
                    if (!File.Exists(DocumentService.Store.OriginalPath(restored)) && restored.FromMail)
                        restored = await DownloadDocumentAsync(restored, CancellationToken.None);

                    var path = DocumentService.Store.OriginalPath(restored);
                    if (!File.Exists(path))
                        throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
                    return path;
                },
                512L * 1024 * 1024);
        }
        finally
        {
            DocumentService.Store.ProtectedHash = protectedHash;
        }

        // The anchor rectangle sits near the bottom-left of the page. For example, Height 700 and
        // Width 1000 give Rect(0, 620, 300, 40). Height 50 clamps y to 0, and Width 0 clamps the
        // width to 1.
        var request = new ShareMultipleFilesRequest
        {
            Title = L.Get("S1148"),
            Files = files.Select(path => new ShareFile(path)).ToList(),
            PresentationSourceBounds = new Rect(0, Math.Max(0, Height - 80), Math.Max(1, Math.Min(Width, 300)), 40)
        };
        await Share.Default.RequestAsync(request);
    }

    /// <summary>
    /// Any exception other than cancellation is logged and shown to the user, so callers, including
    /// async void handlers, never see it.
    /// </summary>
    private async Task RunDocumentUiAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var preview = ex as DocumentPreviewException;
            // The log entry carries only the preview code or "DOCUMENT-IO" in a new exception, not
            // the original exception or its message.
            await ErrorLogService.LogAsync(
                new InvalidOperationException(preview != null ? preview.Code : "DOCUMENT-IO"),
                "documents.action",
                null,
                true);
            await AppDialogs.AlertAsync(
                this,
                L.Get("S0404"),
                preview != null ? preview.Message : L.Get("S0761"),
                L.Get("S0463"));
        }
    }

    /// <summary>
    /// The work is wrapped in RunDocumentUiAsync so that an exception cannot escape this async void
    /// handler. Open details are closed before the tab flags change, because CloseDocumentDetail
    /// reads _isDocumentsOpen when it leaves full screen.
    /// </summary>
    private async void OnDocumentsTabTapped(object sender, TappedEventArgs e)
    {
        await RunDocumentUiAsync(async () =>
        {
            DiagnosticTrail.Record(DiagnosticAction.OpenDocuments);
            LeaveAssistant();
            CloseDocumentDetail(true);
            CloseMessageDetail(true);
            CloseCalendarDetail(true);
            _isDocumentsOpen = true;
            _isCalendarOpen = false;
            _isMoreOpen = false;
            MailPanel.IsVisible = CalendarPanel.IsVisible = MorePanel.IsVisible = false;
            CalendarEntryEditorPanel.IsVisible = CalendarMonthPickerPanel.IsVisible = false;
            SettingsSelectOverlay.IsVisible = false;
            DocumentLibrary.IsVisible = true;
            await DocumentLibrary.RefreshAsync();
        });
    }

    private void LeaveDocuments()
    {
        HelpContent.IsVisible = false;
        CloseDocumentDetail(true);
        _isDocumentsOpen = false;
        DocumentLibrary.IsVisible = false;
    }

    /// <summary>
    /// _pickingDocument stops a second picker from opening while one is already showing, and
    /// finally clears it even if picking or opening fails.
    /// </summary>
    private async Task PickDocumentAsync()
    {
        if (_pickingDocument)
            return;

        _pickingDocument = true;
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = L.Get("S0987"),
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.WinUI] = DocumentPreviewPolicy.Extensions,
                    [DevicePlatform.Android] = new[] { "*/*" },
                    [DevicePlatform.iOS] = new[] { "public.data" },
                    [DevicePlatform.MacCatalyst] = new[] { "public.data" }
                })
            });
            // A null result means the user dismissed the picker without choosing a file.
            if (file is null)
                return;

            await OpenDocumentAsync(file.FileName, async token =>
            {
                await using var input = await file.OpenReadAsync();
                return await DocumentService.Store.ImportAsync(
                    input,
                    new RecentDocument { Name = file.FileName, DevicePath = file.FullPath },
                    token);
            });
        }
        finally
        {
            _pickingDocument = false;
        }
    }

    /// <summary>
    /// Checks run in a fixed order. A device file that still exists and did not come from mail is
    /// re-imported. A document with a cached preview or original is returned unchanged. Otherwise
    /// it is downloaded from its cloud account, or from mail, and if none of these apply it fails
    /// with PREVIEW-MISSING.
    /// </summary>
    private async Task<RecentDocument> RestoreDocumentAsync(RecentDocument document, CancellationToken token)
    {
        // Accounts with this id prefix can only be used while signed in, and only when the id
        // matches the current ElratraCloudClient account.
        if (document.CloudAccountId.StartsWith("sovacloud:", StringComparison.Ordinal)
            && (!CloudAccountService.Current.IsSignedIn || document.CloudAccountId != ElratraCloudClient.Account.Id))
        {
            throw new DocumentPreviewException("CLOUD-DISCONNECTED", L.Get("S0239"));
        }

        if (!document.FromMail && File.Exists(document.DevicePath))
        {
            await using var input = File.OpenRead(document.DevicePath);
            return await DocumentService.Store.ImportAsync(input, document, token);
        }

        if (File.Exists(DocumentService.Store.PreviewPath(document)) || File.Exists(DocumentService.Store.OriginalPath(document)))
            return document;

        if (document.FromCloud)
        {
            // The signed-in primary account is used when the ids match. Otherwise the id is looked
            // up in the listed cloud accounts, and a missing match raises CLOUD-DISCONNECTED.
            var account = document.CloudAccountId == ElratraCloudClient.Account.Id && CloudAccountService.Current.IsSignedIn
                ? ElratraCloudClient.Account
                : (await DocumentCloudAccounts.ListAsync()).FirstOrDefault(a => a.Id == document.CloudAccountId)
                  ?? throw new DocumentPreviewException("CLOUD-DISCONNECTED", L.Get("S1163"));
            return await DownloadCloudDocumentAsync(
                account,
                new DocumentCloudItem(document.CloudPath, document.Name, false, document.Bytes, ""),
                token);
        }

        if (document.FromMail)
            return await DownloadDocumentAsync(document, token);

        throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
    }

    /// <summary>
    /// The size is checked before downloading only when the item reports a positive size. Zero or
    /// unknown sizes skip the check.
    /// </summary>
    private Task<RecentDocument> DownloadCloudDocumentAsync(DocumentCloudAccount account, DocumentCloudItem item, CancellationToken token)
    {
        if (item.Size > 0)
            DocumentPreviewPolicy.ValidateSize(item.Name, item.Size);

        return DocumentCloudAccounts.Client.DownloadAsync(
            account,
            item.Path,
            stream => DocumentService.Store.ImportAsync(
                stream,
                new RecentDocument
                {
                    Name = item.Name,
                    CloudAccountId = account.Id,
                    CloudPath = item.Path,
                    CloudLabel = $"{DocumentCloudClient.ProviderName(account.Provider)} · {account.Label}"
                },
                token),
            token);
    }

    /// <summary>
    /// Builds a copy of the provider record with the document's AccountEmail and needs a stored
    /// password, failing with DOCUMENT-ACCOUNT when it is blank. The downloaded temporary file is
    /// imported into the store and then deleted in finally, even if the import throws.
    /// </summary>
    private async Task<RecentDocument> DownloadDocumentAsync(RecentDocument metadata, CancellationToken token)
    {
        var provider = MailProviders.GetByProviderName(metadata.ProviderName) with { AccountEmail = metadata.AccountEmail };
        var password = await _credentialService.GetPasswordAsync(provider, null);
        if (string.IsNullOrWhiteSpace(password))
            throw new DocumentPreviewException("DOCUMENT-ACCOUNT", L.Get("S1164"));

        var download = await _mailOperationService.DownloadAttachmentAsync(
            provider,
            metadata.AccountEmail,
            password,
            metadata.FolderId,
            metadata.MessageUid,
            new MailAttachmentInfo { FileName = metadata.Name, Index = metadata.AttachmentIndex },
            null,
            token);
        try
        {
            await using var input = File.OpenRead(download.Path);
            return await DocumentService.Store.ImportAsync(input, metadata, token);
        }
        finally
        {
            if (File.Exists(download.Path))
                File.Delete(download.Path);
        }
    }

    private Task OpenMailDocumentAsync(MailMessageSummary message, MailAttachmentInfo attachment)
    {
        var metadata = new RecentDocument
        {
            Name = attachment.FileName,
            Bytes = attachment.Size,
            AccountEmail = message.AccountEmail,
            ProviderName = message.ProviderName,
            FolderId = message.FolderId,
            MessageUid = message.RemoteUid,
            AttachmentIndex = attachment.Index,
            Sender = message.SenderName
        };
        // Passes fromMail as true so that Back returns to the mail message instead of the library.
        return OpenDocumentAsync(metadata.Name, token => AddAttachmentDocumentAsync(attachment, metadata, token), true);
    }

    /// <summary>
    /// Replaces any open document with a new viewer. On desktop the viewer goes into the right
    /// detail pane; on other layouts it is pushed as a page with no bar. The loader runs only after
    /// the viewer is on screen.
    /// </summary>
    private async Task OpenDocumentAsync(string name, Func<CancellationToken, Task<RecentDocument>> loader, bool fromMail = false)
    {
        // Passing false stops the previous viewer without hiding the right panel or shrinking the
        // window, because the new viewer takes its place right away.
        CloseDocumentDetail(false);
        _documentReturnsToMail = fromMail;
        var viewer = new DocumentViewer();
        _activeDocumentViewer = viewer;
        viewer.BackRequested += () => RunDocumentUiAsync(BackFromDocumentAsync);
        // Toggling full screen hides the list column by setting its width to 0. While the
        // assistant is open, the assistant layout handles this instead of the panels being changed
        // directly.
        viewer.FullScreenRequested += () =>
        {
            _documentFullScreen = !_documentFullScreen;
            if (_isAssistantOpen)
            {
                LayoutAssistant();
                return;
            }
            DocumentLibrary.IsVisible = !_documentFullScreen && _isDocumentsOpen;
            MailPanel.IsVisible = !_documentFullScreen && !_isDocumentsOpen;
            ListColumn.Width = _documentFullScreen ? new GridLength(0) : new GridLength(DesktopListWidth());
        };
        viewer.HistoryChanged += () => RunDocumentUiAsync(DocumentLibrary.RefreshAsync);
        viewer.MailRequested += document => RunDocumentUiAsync(() => GoToDocumentMailAsync(document));

        if (UsesDesktopPresentation)
        {
            CloseCalendarDetail(false);
            DesktopMessageDetail.IsVisible = false;
            DocumentViewerHost.Content = viewer;
            DocumentViewerHost.IsVisible = true;
            RightDetailPanel.IsVisible = true;
            ListColumn.Width = new GridLength(DesktopListWidth());
            DetailColumn.Width = GridLength.Star;
            ResizeDesktopWindow(true);
            if (_isAssistantOpen)
            {
                SetAssistantThirdPane(true);
                LayoutAssistant();
            }
        }
        else
        {
            var page = new ContentPage { Content = viewer, Title = name };
            NavigationPage.SetHasNavigationBar(page, false);
            Shell.SetNavBarIsVisible(page, false);
            // Disappearing also fires when another page is pushed on top. The viewer is stopped
            // only when this page has left the navigation stack.
            page.Disappearing += (_, _) =>
            {
                if (Navigation.NavigationStack.Contains(page))
                    return;

                viewer.Stop();
                // The fields are cleared only if this page is still the current document page, so
                // closing an older page cannot clear a newer document.
                if (_documentPage == page)
                {
                    _documentPage = null;
                    _activeDocumentViewer = null;
                }
            };
            _documentPage = page;
            await Navigation.PushAsync(page);
        }

        await viewer.OpenAsync(name, loader);
    }

    private async Task BackFromDocumentAsync()
    {
        // The flag is read first because CloseDocumentDetail resets it.
        var returnToMail = _documentReturnsToMail;
        // The page is popped only if it is still on top of the stack, so another page above it is
        // not removed by mistake.
        if (_documentPage != null && Navigation.NavigationStack.LastOrDefault() == _documentPage)
            await Navigation.PopAsync();

        // When going back to mail, the detail pane is not collapsed, because the message detail is
        // shown in it again below.
        CloseDocumentDetail(!returnToMail);
        if (returnToMail && _selectedMessage != null && UsesDesktopPresentation)
        {
            DesktopMessageDetail.IsVisible = true;
            RightDetailPanel.IsVisible = true;
            ListColumn.Width = new GridLength(DesktopListWidth());
            DetailColumn.Width = GridLength.Star;
            if (_isAssistantOpen)
                LayoutAssistant();
        }

        await DocumentLibrary.RefreshAsync();
    }

    /// <summary>
    /// Stops and releases the viewer and leaves full screen. With `resize` true, it collapses the
    /// right pane and shrinks the window only when neither a message detail nor a calendar detail
    /// is still using that pane.
    /// </summary>
    private void CloseDocumentDetail(bool resize = true)
    {
        _activeDocumentViewer?.Stop();
        _activeDocumentViewer = null;
        // The library and mail panels are restored only if full screen had hidden them and the
        // assistant is not managing the layout.
        if (_documentFullScreen && !_isAssistantOpen)
        {
            DocumentLibrary.IsVisible = _isDocumentsOpen;
            MailPanel.IsVisible = !_isDocumentsOpen;
        }
        _documentFullScreen = false;
        _documentReturnsToMail = false;
        if (_isAssistantOpen)
            AssistantChat.IsVisible = true;

        DocumentViewerHost.Content = null;
        DocumentViewerHost.IsVisible = false;
        ListColumn.Width = UsesDesktopPresentation ? new GridLength(DesktopListWidth()) : GridLength.Star;
        if (resize && !DesktopMessageDetail.IsVisible && !_isCalendarDetailVisible)
        {
            RightDetailPanel.IsVisible = false;
            DetailColumn.Width = new GridLength(0);
            ResizeDesktopWindow(false);
        }
    }

    /// <summary>Opens files given on the command line as documents.</summary>
    private async Task HandleStartupArgumentsAsync(IReadOnlyList<string> arguments)
    {
        // Only paths that exist are opened, one after another, so each file replaces the viewer of
        // the one before it. A failure is logged for that file only, and the loop continues with
        // the next path.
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
}
