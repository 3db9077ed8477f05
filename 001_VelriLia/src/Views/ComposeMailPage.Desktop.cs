using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>What the desktop mail ribbon reaches on the compose page on top.</summary>
public partial class ComposeMailPage
{
    /// <summary>The editor host the desktop mail options apply to.</summary>
    public RichMailEditor View => BodyEditor;

    /// <summary>The account this message is sent from.</summary>
    public MailProviderSettings Account => _provider with { AccountEmail = _email };

    public void RequestSave() => OnSaveDraftClicked(this, EventArgs.Empty);

    public void RequestAttach() => OnAddAttachmentsClicked(this, EventArgs.Empty);

    /// <summary>Ignored while a send is already running, as the disabled send button is.</summary>
    public void RequestSend()
    {
        if (SendButton.IsEnabled)
            OnSendClicked(this, EventArgs.Empty);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = View.SynchronizeMailComposeEditorHostAsync(MailComposeCoordinator.DesktopOptions);
    }
}
