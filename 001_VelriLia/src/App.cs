using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using VelriLia.Services;

namespace VelriLia;

public partial class App : Application
{
    public App()
    {
        // The language is read once per start; settings store a change and restart the app.
        L.Initialize(Preferences.Default.Get("ui.language", "ru"));
        InitializeComponent();
        ThemeService.Initialize();
        ErrorReportPrompt.Initialize();
        ErrorReportPrompt.RestoreFatal();
    }

    /// <summary>
    /// One window whose page is the shell. Error prompts are shown only while the window is
    /// active.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell());
        window.Activated += (_, _) => ErrorReportPrompt.SetActive(true);
        window.Deactivated += (_, _) => ErrorReportPrompt.SetActive(false);
        // The PIN settings are read once the window exists; a startup lock then covers the shell.
        window.Created += async (_, _) =>
        {
            try { await AppPin.LoadAsync(); }
            catch (Exception exception) { await ErrorLogService.LogAsync(exception, "pin.load", offerReport: false); }
            AppLock.SetRoot(window.Page!);
        };
        return window;
    }
}
