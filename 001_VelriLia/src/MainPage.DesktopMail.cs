using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

/// <summary>The desktop mail ribbon, its preference, and opening a message a notification named.</summary>
public partial class MainPage
{
    private DesktopMailUxPreference? _desktopMailUxPreference;
    private MailCoordinator? _mailCoordinator;

    private MailCredentialService CredentialService => _credentialService;

    /// <summary>A notification's message opens through the same path as a list tap, in the mail section.</summary>
    private MailCoordinator MailCoordinator => _mailCoordinator ??= new MailCoordinator(
        _mailCacheService,
        () => BindingContext is InboxViewModel inbox ? inbox.Messages : Enumerable.Empty<MailMessageSummary>(),
        async message =>
        {
            if (!IsMailListVisible)
                await OpenMailTabAsync();
            await OpenMessageAsync(message);
        });

    /// <summary>This page while the mail list is shown; otherwise the section view that is shown instead.</summary>
    private object CurrentMailSectionKey => IsMailListVisible
        ? this
        : new View[] { HomeDashboard, CalendarPanel, DocumentLibrary, AssistantChat, MorePanel, HelpContent }.FirstOrDefault(view => view.IsVisible) ?? (object)MailPanel;

    private ComposeMailPage? TopComposePage => Navigation.NavigationStack.LastOrDefault() as ComposeMailPage;

    private void OnComposeSaveRequested(object? sender, EventArgs e) => TopComposePage?.RequestSave();

    private void OnComposeAttachRequested(object? sender, EventArgs e) => TopComposePage?.RequestAttach();

    private void OnComposeSendRequested(object? sender, EventArgs e) => TopComposePage?.RequestSend();

    /// <summary>Removes the compose page's sending account through the settings' delete path, which asks first.</summary>
    private void OnComposeRemoveAccountRequested(object? sender, EventArgs e)
    {
        if (TopComposePage is { } compose)
            OnDeleteAccountTapped(this, new TappedEventArgs(compose.Account));
    }

    /// <summary>The ribbon's options become the stored preference, and every listener hears of it.</summary>
    private void OnMailCommandSelectionChanged(object? sender, EventArgs e)
    {
        var model = new DesktopMailUxPreference { RichText = DesktopCommandBar.RichText, OpenInWindow = DesktopCommandBar.OpenInWindow };
        MailUxPreferenceStore.SaveSilently(model);
        MailUxPreferenceRouter.Publish(model);
    }

    /// <summary>Once the ribbon is on screen it shows the state of the page on top; a compose page releases it when it leaves.</summary>
    private void OnDesktopMailFrameCompleted(object? sender, EventArgs e)
    {
        if (TopComposePage is { } compose) ApplyMailUxState(compose);
        else MailControls.ApplyUxState(DesktopCommandBar, DesktopMessageDetail, MailState.ForSection(CurrentMailSectionKey));
    }

    /// <summary>The compose page owns the ribbon until it leaves the screen.</summary>
    private void ApplyMailUxState(ComposeMailPage composePage)
    {
        MailControls.ApplyUxState(DesktopCommandBar, DesktopMessageDetail, MailState.ForSection(composePage));
        void Released(object? sender, EventArgs e)
        {
            composePage.Disappearing -= Released;
            MailControls.ApplyUxState(DesktopCommandBar, DesktopMessageDetail, MailState.ForSection(CurrentMailSectionKey));
        }
        composePage.Disappearing += Released;
    }
}
