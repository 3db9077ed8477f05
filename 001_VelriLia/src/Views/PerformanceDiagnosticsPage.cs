/*
 * Shows a live performance summary and lets the user share the diagnostics log. A dispatcher timer
 * calls Refresh every second, but only between appearing and disappearing. Refresh updates the
 * summary and enables sharing only when the log file exists. ShareAsync copies the log into the
 * cache directory and hands that copy to the system share sheet.
 */
namespace VelriLia.Views;

using VelriLia.Services;

public sealed class PerformanceDiagnosticsPage : ContentPage
{
    private readonly Button _share;
    private readonly Label _summary = DocumentUi.Text("", 13, false, true);
    private readonly IDispatcherTimer _timer;

    public PerformanceDiagnosticsPage()
    {
        Shell.SetNavBarIsVisible(this, false);
        DocumentUi.Surface(this);
        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 6,
            ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) } };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"),
            async () => await Navigation.PopModalAsync()));
        header.Add(DocumentUi.PageTitle(L.Get("S1314")), 1, 0);
        _share = DocumentUi.Button(L.Get("S1492"), async () => await ShareAsync());
        var controls = new VerticalStackLayout { Padding = new Thickness(24, 8, 24, 24), Spacing = 12,
            Children = { DocumentUi.Text(L.Get("S0299"), 14, false, false),
                DocumentUi.Text(L.Get("S0037"), 12, false, true), _summary, _share } };
        // Cap to one portrait page width (520pt).
        var content = new Grid { MaximumWidthRequest = 520, HorizontalOptions = LayoutOptions.Start,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        content.Add(header);
        content.Add(new ScrollView { Content = controls }, 0, 1);
        Content = content;
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => Refresh();
        // Filling the summary at construction avoids an empty label before the first appearance.
        Refresh();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
        _timer.Start();
    }

    protected override void OnDisappearing()
    {
        // Stopping here keeps the timer from updating the page while it is hidden.
        _timer.Stop();
        base.OnDisappearing();
    }

    private void Refresh()
    {
        _summary.Text = PerformanceDiagnostics.Summary;
        _share.IsEnabled = File.Exists(PerformanceDiagnostics.LogPath);
    }

    private async Task ShareAsync()
    {
        // The button stays disabled only until the next Refresh; a timer tick during the share
        // sheet can enable it again.
        _share.IsEnabled = false;
        try
        {
            var export = Path.Combine(FileSystem.CacheDirectory, "elratra-performance.jsonl");
            // Overwrite is on, so each share replaces the previous export with a fresh snapshot of
            // the log.
            File.Copy(PerformanceDiagnostics.LogPath, export, true);
            var sharedFile = await ExternalFileAccess.PrepareAsync(export);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = L.Get("S0364"),
                File = new ShareFile(sharedFile, "text/plain")
            });
        }
        catch
        {
            await AppDialogs.AlertAsync(this, L.Get("S0363"), L.Get("S0771"), L.Get("S0894"));
        }
        finally
        {
            // Runs after success and failure alike, so the button state again follows whether the
            // log file exists.
            Refresh();
        }
    }
}
