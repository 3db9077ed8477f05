/*
 * A modal page that shows the state of the shared update service and lets the user check for,
 * download, cancel, install or look up an update. It keeps no update state of its own: Update
 * recomputes every control's text, visibility and enabled flag from the service's properties, plus
 * whether a download started here is still running. Update runs once at construction, before and
 * after each download, and whenever the service raises Changed. The page listens for Changed only
 * while it is on screen, and each appearance also starts a check.
 */
using Microsoft.Maui.ApplicationModel;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AppUpdatesPage : ContentPage
{
    private readonly AppUpdateService _service;
    private readonly Label _status;
    private readonly Label _notes;
    private readonly ProgressBar _progress;
    private readonly ActivityIndicator _busy;
    private readonly Button _check;
    private readonly Button _download;
    private readonly Button _install;
    private readonly Button _cancel;
    private readonly Button _website;
    /// <summary>
    /// Non-null only while a download started from this page is running, from the Download click
    /// until its finally block; Update reads it to show the progress bar and the Cancel button.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;

    public AppUpdatesPage()
    {
        // All update state is read from this shared instance, so the page also reflects checks or
        // downloads the service reports through Changed.
        _service = AppUpdateService.Current;
        _status = new() { TextColor = ThemeService.Text, FontSize = 14 };
        _notes = new() { TextColor = ThemeService.Text, FontSize = 13 };
        _progress = new ProgressBar();
        _busy = new ActivityIndicator();
        _check = Button(L.Get("S1277"));
        _download = Button(L.Get("S1409"));
        _install = Button(L.Get("S1625"));
        _cancel = Button(L.Get("S0998"));
        _website = Button(L.Get("S1410"));
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EFF8FD"), Color.FromArgb("#1A232B"));
        var close = Button(L.Get("S0664"));
        // Close pops the modal stack, so the page must be pushed with PushModalAsync.
        close.Clicked += async (_, _) => await Navigation.PopModalAsync();
        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = DocumentUi.PageHeaderPadding, Spacing = 14,
            Children =
            {
                DocumentUi.PageTitle(L.Get("S0915")),
                new Label { Text = $"VelriLia {_service.Version} · Windows", TextColor = ThemeService.Text },
                _status, _notes, _busy, _progress, _check, _download, _install, _cancel, _website, close
            }
        } };
        ThemeService.BindSettingsPage(this);
        _check.Clicked += async (_, _) => await _service.CheckAsync(false, false);
        _download.Clicked += async (_, _) =>
        {
            // The source is created before Update so the progress bar and Cancel appear at once;
            // the finally block disposes and clears it and calls Update again, so both hide even
            // when the download throws or is cancelled.
            _downloadCancellation = new CancellationTokenSource();
            Update();
            try { await _service.DownloadAsync(_downloadCancellation.Token); }
            finally { _downloadCancellation.Dispose(); _downloadCancellation = null; Update(); }
        };
        // The null-conditional makes Cancel do nothing when no download from this page is running.
        _cancel.Clicked += (_, _) => _downloadCancellation?.Cancel();
        _install.Clicked += async (_, _) =>
        {
            // The install runs only when the confirmation dialog returns true; a declined or
            // dismissed dialog changes nothing.
            if (await AppDialogs.AlertAsync(this, L.Get("S1626"), L.Get("S1270"), L.Get("S1624"), L.Get("S0994")))
                await _service.InstallAsync();
        };
        _website.Clicked += async (_, _) => await Launcher.OpenAsync("https://updates.example/");
        Update();
    }

    /// <summary>
    /// Naming this method Button hides the control type in member lookup, so the text colour
    /// property below must be written with its full namespace.
    /// </summary>
    private static Button Button(string text)
    {
        var button = new Button { Text = text, CornerRadius = 8 };
        button.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#E2F3FC"), Color.FromArgb("#243440"));
        button.SetAppThemeColor(Microsoft.Maui.Controls.Button.TextColorProperty, Color.FromArgb("#0B2854"), Colors.White);
        return button;
    }
    protected override void OnAppearing() { base.OnAppearing(); _service.Changed += OnChanged; _service.CheckAsync(false, false); }
    protected override void OnDisappearing() { _service.Changed -= OnChanged; base.OnDisappearing(); }
    /// <summary>
    /// Update is queued on the main thread because it sets control properties and Changed may be
    /// raised from elsewhere.
    /// </summary>
    private void OnChanged() => MainThread.BeginInvokeOnMainThread(Update);
    private void Update()
    {
        _status.Text = _service.Status;
        _notes.Text = _service.Notes;
        _notes.IsVisible = !string.IsNullOrWhiteSpace(_service.Notes);
        _busy.IsRunning = _service.Busy;
        _busy.IsVisible = _service.Busy;
        _progress.Progress = _service.Progress;
        // Progress is tied to this page's own download, not to Busy, so a plain check never shows
        // the bar.
        _progress.IsVisible = _downloadCancellation != null;
        _check.IsEnabled = !_service.Busy;
        // Download and Install swap places: Download shows while an update is available but not
        // yet downloaded, and Install shows once it is downloaded; both stay disabled while the
        // service is Busy.
        _download.IsVisible = _service.Available && !_service.Downloaded;
        _download.IsEnabled = !_service.Busy;
        _install.IsVisible = _service.Downloaded;
        _install.IsEnabled = !_service.Busy;
        _cancel.IsVisible = _downloadCancellation != null;
        _website.IsVisible = !_service.Installed;
    }
}
