using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>The desktop mail ribbon: compose commands and the two mail options.</summary>
public sealed class MailCommandBar : ContentView
{
    private readonly Button _saveButton;
    private readonly Button _attachButton;
    private readonly Button _sendButton;
    private readonly ThinIconView _removeAccountButton;
    private readonly Switch _richTextSwitch = new();
    private readonly Switch _openInWindowSwitch = new();
    private bool _applying;

    public event EventHandler? SaveRequested;
    public event EventHandler? AttachRequested;
    public event EventHandler? SendRequested;
    public event EventHandler? RemoveAccountRequested;
    /// <summary>The user changed one of the two options.</summary>
    public event EventHandler? SelectionChanged;
    /// <summary>Raised after the ribbon has been laid out, once the frame it is shown in is done.</summary>
    public event EventHandler? FrameCompleted;

    public MailCommandBar()
    {
        _saveButton = Command(L.Get("S1504"), () => SaveRequested);
        _attachButton = Command(L.Get("S1268"), () => AttachRequested);
        _sendButton = Command(L.Get("S1010"), () => SendRequested);
        _removeAccountButton = Icon(ThinIcon.Delete);
        _removeAccountButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => RemoveAccountRequested?.Invoke(this, EventArgs.Empty)) });
        _richTextSwitch.Toggled += OnOptionToggled;
        _openInWindowSwitch.Toggled += OnOptionToggled;
        Content = new HorizontalStackLayout
        {
            Padding = new Thickness(8, 4),
            Spacing = 8,
            Children = { _saveButton, _attachButton, _sendButton, _removeAccountButton, Icon(ThinIcon.Palette), _richTextSwitch, Icon(ThinIcon.ExternalLink), _openInWindowSwitch }
        };
        // Compose commands stay off until a state names a compose page.
        Apply(new MailUxState(false, false, false));
        Loaded += (_, _) => Dispatcher.Dispatch(RaiseFrameCompleted);
        SizeChanged += (_, _) => Dispatcher.Dispatch(RaiseFrameCompleted);
    }

    public bool RichText => _richTextSwitch.IsToggled;
    public bool OpenInWindow => _openInWindowSwitch.IsToggled;

    /// <summary>Shows a state without raising <see cref="SelectionChanged"/>.</summary>
    internal void Apply(MailUxState state)
    {
        _applying = true;
        try
        {
            _richTextSwitch.IsToggled = state.RichText;
            _openInWindowSwitch.IsToggled = state.OpenInWindow;
        }
        finally
        {
            _applying = false;
        }
        foreach (var command in new View[] { _saveButton, _attachButton, _sendButton, _removeAccountButton })
            command.IsEnabled = state.Compose;
    }

    private void OnOptionToggled(object? sender, ToggledEventArgs e)
    {
        if (!_applying)
            SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseFrameCompleted() => FrameCompleted?.Invoke(this, EventArgs.Empty);

    private Button Command(string text, Func<EventHandler?> requested)
    {
        var button = new Button { Text = text, HeightRequest = 36, Padding = new Thickness(12, 0), FontSize = 13 };
        button.Clicked += (_, _) => requested()?.Invoke(this, EventArgs.Empty);
        return button;
    }

    private static ThinIconView Icon(ThinIcon icon) =>
        new() { Icon = icon, WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center };
}

/// <summary>What the ribbon shows: whether a compose page owns its commands, and the two options.</summary>
public sealed record MailUxState(bool Compose, bool RichText, bool OpenInWindow);

public static class MailState
{
    /// <summary>A compose page as the key enables the compose commands; the options come from the stored preference.</summary>
    public static MailUxState ForSection(object key)
    {
        var preference = MailUxPreferenceStore.Load() ?? new DesktopMailUxPreference();
        return new MailUxState(key is ComposeMailPage, preference.RichText, preference.OpenInWindow);
    }
}

public static class MailControls
{
    public static void ApplyUxState(MailCommandBar bar, MessageDetailView detailView, MailUxState state)
    {
        bar.Apply(state);
        // While a compose page owns the commands, the reading pane's reply and forward wait, so a
        // second compose cannot start over the open one.
        detailView.IsEnabled = !state.Compose;
    }
}

/// <summary>Carries the desktop options to compose editors.</summary>
public static class MailComposeCoordinator
{
    private static DesktopMailUxPreference? _published;

    /// <summary>The options last published, or the stored ones before the first publication.</summary>
    public static DesktopMailUxPreference DesktopOptions => _published ?? MailUxPreferenceStore.Load() ?? new DesktopMailUxPreference();

    public static void PublishDesktopOptions(DesktopMailUxPreference? options)
    {
        if (options is not null)
            _published = options;
    }

    /// <summary>
    /// Plain-text mode reloads the editor with its text only, dropping formatting; rich mode keeps
    /// the document as it is, since plain content is valid rich content.
    /// </summary>
    public static async Task SynchronizeMailComposeEditorHostAsync(this RichMailEditor editor, DesktopMailUxPreference model)
    {
        if (model.RichText)
            return;
        // An editor whose page has not loaded yet still holds the snapshot it was given.
        try { await editor.CaptureAsync(); }
        catch (InvalidOperationException) { }
        if (editor.Html != ComposeFormatting.FromText(editor.Text))
            editor.LoadDocument(editor.Text, null);
    }
}
