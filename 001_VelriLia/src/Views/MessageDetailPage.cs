/*
 * Builds a full page around one message. The detail view is given the message and its back button,
 * and each of its request events is wired to the matching callback before the view becomes the
 * page's content. The navigation bar is hidden because the view shows its own back button.
 */
using VelriLia.Models;

namespace VelriLia.Views;

/// <summary>The pushed single-message page of narrow layouts: a MessageDetailView with a back button.</summary>
public sealed class MessageDetailPage : ContentPage
{
    public MessageDetailView DetailView { get; } = new() { ShowBackButton = true };

    public MessageDetailPage(
        MailMessageSummary message,
        Func<MailMessageSummary, Task> settingsRequested,
        Func<MailMessageSummary, Task> replyRequested,
        Func<MailMessageSummary, Task> forwardRequested,
        Func<MailMessageSummary, MailAttachmentInfo, Task> attachmentRequested,
        Func<MailMessageSummary, MailAttachmentInfo, Task> attachmentDownloadRequested)
    {
        DocumentUi.Surface(this);
        NavigationPage.SetHasNavigationBar(this, false);
        DetailView.Message = message;
        // These handlers are added and never removed, so the callbacks stay attached for as long
        // as the page's view exists.
        DetailView.SettingsRequested += settingsRequested;
        DetailView.ReplyRequested += replyRequested;
        DetailView.ForwardRequested += forwardRequested;
        DetailView.AttachmentRequested += attachmentRequested;
        DetailView.AttachmentDownloadRequested += attachmentDownloadRequested;
        Content = DetailView;
    }
}
