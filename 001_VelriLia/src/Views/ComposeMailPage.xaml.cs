/*
 * Provides a mail compose page for a new message, a message related to a source message, or a
 * reopened draft. All constructors chain into the full constructor, which fills the fields, body
 * editor and attachment list from a MailDraft. Sending validates recipients and the total
 * attachment size, queues a "send" operation with a serialized payload, then processes that one
 * operation at once with progress and cancellation. Leaving the page discards, saves explicitly,
 * or autosaves in OnDisappearing unless an explicit exit has already set _completed. Attachments
 * are copied into a per-draft folder under the profile data directory, which is removed on discard
 * or on a completed send.
 */
using VelriLia.Services;
using VelriLia.Models;
using System.Text.Json;
using static VelriLia.Services.L;

namespace VelriLia.Views;

public partial class ComposeMailPage : ContentPage
{
    /// <summary>
    /// Builds a draft that records the recipient, subject, related kind and the source folder and
    /// remote uid, so that a saved draft keeps its link to the message it answers.
    /// </summary>
    public ComposeMailPage(
        MailProviderSettings provider,
        string email,
        string password,
        string recipient,
        string subject,
        string title,
        MailMessageSummary sourceMessage,
        MailOperationService.RelatedMessageKind kind)
        : this(
            provider,
            email,
            password,
            new MailDraft
            {
                AccountEmail = email,
                ProviderKey = provider.Key,
                To = recipient,
                Subject = subject,
                RelatedKind = (int)kind,
                SourceFolderId = sourceMessage.FolderId,
                SourceRemoteUid = sourceMessage.RemoteUid
            },
            sourceMessage,
            kind,
            title)
    {
    }

    /// <summary>A new message from the given account, starting an empty draft.</summary>
    public ComposeMailPage(MailProviderSettings provider, string email, string password)
        : this(provider, email, password, new MailDraft { AccountEmail = email, ProviderKey = provider.Key }, null, null, Get("S0886"))
    {
    }

    /// <summary>
    /// The services are created per page instance and are not shared with other pages.
    /// </summary>
    private readonly MailDraftService _draftService = new();
    private readonly MailOperationQueueService _operationQueue = new();
    private readonly MailQueueProcessor _queueProcessor = new();
    private readonly MailProviderSettings _provider;
    private readonly string _email;
    private readonly MailMessageSummary? _sourceMessage;
    private readonly MailOperationService.RelatedMessageKind? _kind;
    private readonly MailDraft _draft;
    private readonly List<OutgoingAttachment> _attachments = [];
    /// <summary>
    /// A new source is created for each send, and OnCancelSendClicked cancels it.
    /// </summary>
    private CancellationTokenSource? _sendCancellation;
    /// <summary>
    /// Set by every explicit exit (send, save, discard, empty close) so that OnDisappearing does
    /// not autosave again a draft that was already saved or deleted.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Holds the id of the queued send operation, so a cancelled send can mark that operation
    /// complete.
    /// </summary>
    private string? _queuedOperationId;

    public ComposeMailPage(
        MailProviderSettings provider,
        string email,
        string password,
        MailDraft draft,
        MailMessageSummary? sourceMessage,
        MailOperationService.RelatedMessageKind? kind,
        string title)
    {
        InitializeComponent();
        _provider = provider;
        _email = email;
        _draft = draft;
        _sourceMessage = sourceMessage;
        _kind = kind;
        PageTitleLabel.Text = title;
        FromLabel.Text = F("S0954", email);
        ToEntry.Text = draft.To;
        CcEntry.Text = draft.Cc;
        BccEntry.Text = draft.Bcc;
        SubjectEntry.Text = draft.Subject;
        BodyEditor.LoadDocument(draft.Body, draft.BodyHtml);
        // The callback returns null to mean that no link is inserted, whether the prompt was empty
        // or only whitespace or the value failed IsSafeLink. Otherwise it returns the trimmed
        // value.
        BodyEditor.RequestLink = async () =>
        {
            var value = await AppDialogs.PromptAsync(
                this,
                Get("S0393"),
                Get("S0320"),
                Get("S0384"),
                Get("S0994"),
                "https://",
                keyboard: Keyboard.Url);
            if (string.IsNullOrWhiteSpace(value))
                return null;
            value = value.Trim();
            if (!ComposeFormatting.IsSafeLink(value))
            {
                ShowError(Get("S0535"));
                return null;
            }
            return value;
        };
        // Attachments whose local file no longer exists are dropped, so a reopened draft lists
        // only files still on disk.
        _attachments.AddRange(_draftService.GetAttachments(draft).Where(file => File.Exists(file.LocalPath)));
        RefreshAttachments();
        OriginalMessageBorder.IsVisible = sourceMessage is not null;
        // The reply caption is used only for Reply. Every other kind gets the second caption.
        if (sourceMessage is not null && kind is not null)
        {
            OriginalCaptionLabel.Text = kind == MailOperationService.RelatedMessageKind.Reply
                ? Get("S0543")
                : Get("S0544");
            OriginalPreviewLabel.Text = $"{sourceMessage.SenderName} · {sourceMessage.Subject}\n{sourceMessage.DisplayPreview}";
        }
    }

    /// <summary>
    /// This is an async void handler, so it catches and logs every exception here, because nothing
    /// else would observe it.
    /// </summary>
    private async void OnBackTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            await HandleBackAsync();
        }
        catch (Exception ex)
        {
            var log = await ErrorLogService.LogAsync(ex, "mail.compose.back");
            ShowError(log.DisplayText);
        }
    }

    /// <summary>
    /// An empty page closes without asking. If the user picks neither save nor discard from the
    /// sheet, the page stays open.
    /// </summary>
    private async Task HandleBackAsync()
    {
        if (!HasContent())
        {
            _completed = true;
            await Navigation.PopAsync();
            return;
        }
        var action = await AppDialogs.ActionSheetAsync(
            this,
            Get("S1673"),
            Get("S0994"),
            null,
            Get("S1491"),
            Get("S0725"));
        if (action == Get("S1491"))
        {
            await SaveAndCloseAsync();
        }
        else if (action == Get("S0725"))
        {
            // _completed is set before the draft is deleted and the page popped, so OnDisappearing
            // does not re-save the deleted draft.
            _completed = true;
            await _draftService.DeleteAsync(_draft.Id);
            DeleteOutgoingFiles();
            await Navigation.PopAsync();
        }
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        // At least one of To, Cc or Bcc must have text before anything is validated.
        if (string.IsNullOrWhiteSpace(ToEntry.Text) &&
            string.IsNullOrWhiteSpace(CcEntry.Text) &&
            string.IsNullOrWhiteSpace(BccEntry.Text))
        {
            ShowError(Get("S1609"));
            return;
        }
        // ValidateAddresses signals bad input through MimeKit's parse exception, which derives
        // from FormatException.
        try
        {
            ValidateAddresses(ToEntry.Text);
            ValidateAddresses(CcEntry.Text);
            ValidateAddresses(BccEntry.Text);
        }
        catch (FormatException)
        {
            ShowError(Get("S1285"));
            return;
        }
        // The limit is 26214400 bytes, which is 25 × 1024 × 1024, so 25 MiB across all attachments
        // combined.
        if (_attachments.Sum(attachment => attachment.Size) > 26214400L)
        {
            ShowError(Get("S0926"));
            return;
        }
        // The previous source is disposed before it is replaced, so repeated sends do not leak
        // token sources.
        _sendCancellation?.Dispose();
        _sendCancellation = new CancellationTokenSource();
        SetSending(true);
        // Progress<T> posts each report back to the context it was created on, here the UI thread.
        // The value is a fraction, so 0.42 is shown as about 42 percent.
        var progress = new Progress<double>(value =>
        {
            SendProgressBar.Progress = value;
            SendProgressLabel.Text = F("S1020", string.Format(Culture, "{0:P0}", value));
        });
        try
        {
            // Text and Html are read only after CaptureAsync completes, the same order that
            // SaveAndCloseAsync uses.
            await BodyEditor.CaptureAsync();
            var payload = MailQueueProcessor.CreateSendPayload(
                ToEntry.Text ?? string.Empty,
                CcEntry.Text ?? string.Empty,
                BccEntry.Text ?? string.Empty,
                SubjectEntry.Text ?? string.Empty,
                BodyEditor.Text ?? string.Empty,
                _attachments,
                _sourceMessage,
                _kind,
                BodyEditor.Html);
            // The deduplication key comes from the payload's message id, so queueing the same
            // payload twice yields the same key.
            var operation = await _operationQueue.EnqueueAsync(new PendingMailOperation
            {
                AccountEmail = _email,
                ProviderKey = _provider.Key,
                OperationType = "send",
                PayloadJson = JsonSerializer.Serialize(payload),
                DeduplicationKey = "send:" + payload.MessageId
            });
            _queuedOperationId = operation.Id;
            // Processes this one operation straight away. A false result is not thrown; it only
            // changes the alert text.
            var sent = await _queueProcessor.ProcessOneAsync(operation.Id, progress, _sendCancellation.Token);
            _completed = true;
            // The draft is deleted whether or not the send went through, since the message now
            // lives in the queue. The attachment files are kept when sent is false, because the
            // queued payload was built from them.
            await _draftService.DeleteAsync(_draft.Id);
            if (sent)
                DeleteOutgoingFiles();
            await AppDialogs.AlertAsync(
                this,
                sent ? Get("S0336") : Get("S0172"),
                sent ? Get("S1109") : Get("S1388"),
                Get("S0463"));
            await Navigation.PopAsync();
        }
        catch (OperationCanceledException)
        {
            // On cancel, the queued operation is marked complete, the draft is kept, and the page
            // stays open.
            if (!string.IsNullOrWhiteSpace(_queuedOperationId))
                await _operationQueue.CompleteAsync(_queuedOperationId);
            ShowError(Get("S1017"));
        }
        catch (Exception ex)
        {
            var log = await ErrorLogService.LogAsync(ex, "mail.send");
            ShowError(log.DisplayText);
        }
        finally
        {
            // Runs on every path, so the send controls are always restored.
            SetSending(false);
        }
    }

    private async void OnAddAttachmentsClicked(object? sender, EventArgs e)
    {
        try
        {
            var files = await FilePicker.Default.PickMultipleAsync(new PickOptions
            {
                PickerTitle = Get("S0302")
            });
            if (files is null)
                return;
            foreach (var file in files)
            {
                if (file is null)
                    continue;
                // This is the same per-draft folder that DeleteOutgoingFiles removes.
                var baseDir = Path.Combine(ProfileStorage.DataDirectory, "outgoing-attachments", _draft.Id);
                Directory.CreateDirectory(baseDir);
                // GetFileName strips any directory part from the picked name. A fixed fallback
                // name is used when the picker supplies none.
                var safeName = Path.GetFileName(file.FileName ?? Get("S1785"));
                // The GUID prefix in "N" form (32 hex digits) keeps two picked files with the same
                // name from overwriting each other.
                var target = Path.Combine(baseDir, $"{Guid.NewGuid():N}-{safeName}");
                // Both streams are disposed at the end of each loop pass. Size is taken from
                // output.Length after the copy.
                await using var input = await file.OpenReadAsync();
                await using var output = File.Create(target);
                await input.CopyToAsync(output);
                _attachments.Add(new OutgoingAttachment
                {
                    FileName = safeName,
                    LocalPath = target,
                    Size = output.Length
                });
            }
            RefreshAttachments();
        }
        catch (Exception ex)
        {
            var log = await ErrorLogService.LogAsync(ex, "mail.attachment.select");
            ShowError(log.DisplayText);
        }
    }

    private void OnRemoveAttachmentClicked(object? sender, EventArgs e)
    {
        // The row's button carries its attachment as CommandParameter. Anything else is ignored.
        if ((sender as Button)?.CommandParameter is not OutgoingAttachment attachment)
            return;
        _attachments.Remove(attachment);
        // Failing to delete the file is ignored, so the attachment is still removed from the list.
        try
        {
            File.Delete(attachment.LocalPath);
        }
        catch
        {
        }
        RefreshAttachments();
    }

    private async void OnSaveDraftClicked(object? sender, EventArgs e)
    {
        try
        {
            await SaveAndCloseAsync();
        }
        catch (Exception ex)
        {
            var log = await ErrorLogService.LogAsync(ex, "mail.draft.save");
            ShowError(log.DisplayText);
        }
    }

    private void OnCancelSendClicked(object? sender, EventArgs e)
    {
        // This only signals the token. The cleanup runs in the OperationCanceledException handler
        // of OnSendClicked.
        _sendCancellation?.Cancel();
    }

    /// <summary>
    /// The steps run in order: capture the editor, copy fields into the draft, save, mark
    /// completed, then pop. Popping earlier would trigger the autosave in OnDisappearing.
    /// </summary>
    private async Task SaveAndCloseAsync()
    {
        await BodyEditor.CaptureAsync();
        CopyFieldsToDraft();
        await _draftService.SaveAsync(_draft, _attachments);
        _completed = true;
        await Navigation.PopAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The save is started without awaiting because this override is synchronous. It uses the
        // editor's current Text and Html without calling CaptureAsync.
        if (!_completed && HasContent())
        {
            CopyFieldsToDraft();
            _ = SaveDraftSafelyAsync();
        }
    }

    /// <summary>
    /// Failures are only logged; no error is shown, since the page is already leaving.
    /// </summary>
    private async Task SaveDraftSafelyAsync()
    {
        try
        {
            await _draftService.SaveAsync(_draft, _attachments);
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "mail.draft.autosave");
        }
    }

    /// <summary>
    /// Address and subject fields are trimmed and null becomes empty. The body text is stored
    /// unchanged.
    /// </summary>
    private void CopyFieldsToDraft()
    {
        _draft.To = ToEntry.Text?.Trim() ?? string.Empty;
        _draft.Cc = CcEntry.Text?.Trim() ?? string.Empty;
        _draft.Bcc = BccEntry.Text?.Trim() ?? string.Empty;
        _draft.Subject = SubjectEntry.Text?.Trim() ?? string.Empty;
        _draft.Body = BodyEditor.Text ?? string.Empty;
        _draft.BodyHtml = BodyEditor.Html;
    }

    /// <summary>
    /// Fields holding only whitespace count as empty.
    /// </summary>
    private bool HasContent()
    {
        return !string.IsNullOrWhiteSpace(ToEntry.Text) ||
               !string.IsNullOrWhiteSpace(CcEntry.Text) ||
               !string.IsNullOrWhiteSpace(BccEntry.Text) ||
               !string.IsNullOrWhiteSpace(SubjectEntry.Text) ||
               !string.IsNullOrWhiteSpace(BodyEditor.Text) ||
               _attachments.Count > 0;
    }

    private static void ValidateAddresses(string? addresses)
    {
        if (string.IsNullOrWhiteSpace(addresses))
            return;
        MimeKit.InternetAddressList.Parse(addresses.Replace(';', ','));
    }

    private void RefreshAttachments()
    {
        // Passing a fresh copy gives the layout a new source each time, so it re-renders after
        // adds and removes.
        BindableLayout.SetItemsSource(OutgoingAttachmentsList, _attachments.ToList());
    }

    private void DeleteOutgoingFiles()
    {
        // Removes the whole per-draft attachment folder. A missing folder or a failed delete is
        // ignored.
        var directory = Path.Combine(ProfileStorage.DataDirectory, "outgoing-attachments", _draft.Id);
        if (!Directory.Exists(directory))
            return;
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch
        {
        }
    }

    private void SetSending(bool sending)
    {
        // Disables Send while sending and shows the indicator, progress and Cancel, then reverses
        // all of these when sending ends.
        SendButton.IsEnabled = !sending;
        SendButton.Opacity = sending ? 0.35 : 1;
        SendIndicator.IsVisible = sending;
        SendIndicator.IsRunning = sending;
        SendProgressBar.IsVisible = sending;
        SendProgressLabel.IsVisible = sending;
        CancelSendButton.IsVisible = sending;
    }

    private void ShowError(string text)
    {
        // The message stays visible; nothing shown here hides the label again.
        StatusLabel.Text = text;
        StatusLabel.IsVisible = true;
    }
}
