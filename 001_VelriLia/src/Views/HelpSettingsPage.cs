/*
 * Embeds a HelpPanel in settings with its navigation hidden, and resets it to the first tab on
 * every activation.
 */
namespace VelriLia.Views;

public sealed class HelpSettingsPage : EmbeddedSettingsPage
{
    private readonly HelpPanel _help = new();

    public HelpSettingsPage()
    {
        _help.SetSettingsMode(true);
        Content = _help;
    }

    internal override Task ActivateEmbeddedAsync()
    {
        _help.Reset();
        return Task.CompletedTask;
    }
}
