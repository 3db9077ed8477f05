using Microsoft.Extensions.DependencyInjection;
using VelriLia.ViewModels;
using VelriLia.Views.DocumentClouds;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// These names are passed from the XAML as NavigateTocommand parameters.
    /// </summary>
    public const string ElratraMail = nameof(ElratraMail);
    public const string ElratraCalendar = nameof(ElratraCalendar);
    public const string ElratraClouds = nameof(ElratraClouds);
    public const string ElratraContacts = nameof(ElratraContacts);

    public MainPage(MainPageViewModel mainViewModel)
    {
        InitializeComponent();
        BindingContext = mainViewModel;

        // Viewport offscreen transfer: build WebView2 now while all other UI is idle
        // (CloudFilesView / TranslatorView are the first pages users typically visit).
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000).ConfigureAwait(false);
            PdfJsViewer.WarmUp();
        });
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Runs on every navigation to this page built with a MainPageViewModel, so accounts added or
        // removed elsewhere show up on return; the task is discarded, so failures are not observed
        // here. The page the app builds binds an InboxViewModel instead and has nothing to scan.
        _ = (BindingContext as MainPageViewModel)?.ScanAccountsAsync();
    }
}
