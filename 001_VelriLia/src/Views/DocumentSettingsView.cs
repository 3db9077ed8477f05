/*
 * Builds a scrollable document settings page with two modes: a cloud part with the account count
 * and two preload switches, and a local part with supported formats, cache size, a cache limit
 * field and buttons to clear the cache or the history. ShowSection picks the mode by toggling the
 * children of one stack, and RefreshAsync reads the same flag to decide which labels it fills.
 * Requests to open other screens, and changes other views may need to react to, are raised as
 * events instead of being handled here. SaveLimitAsync and ClearAsync share a busy flag, so a
 * second store operation is ignored while one is still running.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class DocumentSettingsView : ContentView
{
    /// <summary>
    /// Holds the whole cloud part; it is the one direct child of the stack that ShowSection treats
    /// differently from the rest.
    /// </summary>
    readonly VerticalStackLayout _cloudOptions;
    readonly Label _cloudAccounts;
    /// <summary>
    /// Assigned at the end of the constructor, so ShowSection only works on a fully built view.
    /// </summary>
    VerticalStackLayout _stack = null!;
    /// <summary>
    /// Set by ShowSection and read by RefreshAsync, which refreshes either the cloud account text
    /// or the cache figures, never both in one call.
    /// </summary>
    bool _cloudSection;
    readonly CloudConnectionSyncView _connectionsSync = new();
    readonly Label _size;
    readonly Entry _limit;
    readonly Label _status;
    /// <summary>
    /// Guards SaveLimitAsync and ClearAsync against starting while either one is still awaiting the
    /// store or a dialog.
    /// </summary>
    bool _busy;
    public event Action? BeforeCacheClear;
    public event Action? HistoryChanged;
    public event Action? CloudConnectionsRequested;
    public event Action? CloudSettingsRequested;
    public void ShowSection(bool clouds)
    {
        _cloudSection = clouds;
        // Only direct children are toggled: in cloud mode just _cloudOptions stays visible,
        // otherwise everything except it, including the status label.
        foreach (View child in _stack.Children.OfType<View>())
            child.IsVisible = clouds ? child == _cloudOptions : child != _cloudOptions;
        // The returned task is discarded; the scroll jumps to the top without animation so a newly
        // shown section starts at its beginning.
        if (Content is ScrollView scroll) _ = scroll.ScrollToAsync(0, 0, false);
    }
    public DocumentSettingsView()
    {
        _cloudOptions = new() { Spacing = 12, IsVisible = false };
        _cloudAccounts = DocumentUi.Text("", 12, muted: true);
        _size = DocumentUi.Text("", 12, muted: true);
        _limit = new Entry
        {
            Keyboard = Keyboard.Numeric, Placeholder = "200", FontSize = 14,
            BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center, ReturnType = ReturnType.Done,
            WidthRequest = 74, MinimumWidthRequest = 0
        };
        _status = DocumentUi.Text("", 12, muted: true);

        // Each extension loses its first character and is uppercased before joining, so ".pdf"
        // becomes "PDF". The list starts hidden and the button below toggles it.
        var formats = DocumentUi.Text(string.Join(", ", DocumentPreviewPolicy.Extensions.Select(x => x.Substring(1).ToUpperInvariant())) + L.Get("S0014"), 12, muted: true);
        formats.IsVisible = false;
        var formatsButton = DocumentUi.Button(L.F("S0269", DocumentPreviewPolicy.Extensions.Count), () =>
        { formats.IsVisible = !formats.IsVisible; }, primary: false);
        formatsButton.BackgroundColor = Colors.Transparent;
        formatsButton.HeightRequest = 28;
        formatsButton.MinimumHeightRequest = 0;
        formatsButton.Padding = new(0);
        formatsButton.FontSize = 12;
        formatsButton.HorizontalOptions = LayoutOptions.Start;

        var preloadSwitch = new Switch
        {
            IsToggled = ProfileStorage.Get("documents.cloud-preload", false), WidthRequest = 44, MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center
        };
        preloadSwitch.SetAppThemeColor(Switch.OnColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        ClickableHover.SetIsEnabled(preloadSwitch, true);
        SemanticProperties.SetDescription(preloadSwitch, L.Get("S1249"));
        // The switch writes straight to the profile on every toggle; nothing else in this view
        // reads the value back.
        preloadSwitch.Toggled += (_, e) => ProfileStorage.Set("documents.cloud-preload", e.Value);
        var preloadHint = DocumentUi.Text(L.Get("S0491"), 12, muted: true);
        var preloadGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12, RowSpacing = 4
        };
        preloadGrid.Add(DocumentUi.Text(L.Get("S1248"), 14, bold: true));
        preloadGrid.Add(preloadHint, 0, 1);
        Grid.SetColumnSpan(preloadHint, 2);
        // Title sits in row 0, column 0 by default, the hint spans both columns of row 1, and the
        // switch takes the 44-wide column of row 0.
        preloadGrid.Add(preloadSwitch, 1, 0);

        var filesSwitch = new Switch
        {
            IsToggled = DocumentCloudIndex.Files, WidthRequest = 44, MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center
        };
        filesSwitch.SetAppThemeColor(Switch.OnColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        ClickableHover.SetIsEnabled(filesSwitch, true);
        SemanticProperties.SetDescription(filesSwitch, L.Get("S1251"));
        filesSwitch.Toggled += (_, e) => ProfileStorage.Set("documents.cloud-preload-files", e.Value);
        var filesHint = DocumentUi.Text(L.Get("S1507"), 12, muted: true);
        var filesGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12, RowSpacing = 4
        };
        filesGrid.Add(DocumentUi.Text(L.Get("S1250"), 14, bold: true));
        filesGrid.Add(filesHint, 0, 1);
        Grid.SetColumnSpan(filesHint, 2);
        filesGrid.Add(filesSwitch, 1, 0);

        _cloudOptions.Add(DocumentUi.Text(L.Get("S1157"), 15, bold: true, muted: true));
        _cloudOptions.Add(ConnectionUi.SettingsButton(L.Get("S1176"), () => CloudConnectionsRequested?.Invoke()));
        _cloudOptions.Add(_cloudAccounts);
        _cloudOptions.Add(DocumentUi.Text(L.Get("S1252"), 15, bold: true, muted: true));
        _cloudOptions.Add(DocumentUi.Card(preloadGrid, new(14, 12)));
        _cloudOptions.Add(DocumentUi.Card(filesGrid, new(14, 12)));
        _cloudOptions.Add(DocumentUi.Text(L.Get("S1253"), 12, muted: true));

        _size.Margin = new(0, 4, 0, 8);
        _limit.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        SemanticProperties.SetDescription(_limit, L.Get("S0622"));
        // Both Completed and Unfocused save, so pressing Done then leaving the field calls
        // SaveLimitAsync twice; the busy check or the unchanged-value check makes the second call
        // return early.
        _limit.Completed += async (_, _) => await SaveLimitAsync();
        _limit.Unfocused += async (_, _) => await SaveLimitAsync();
        _limit.WidthRequest = 58;
        _limit.HeightRequest = 40;
        _limit.FontAttributes = FontAttributes.Bold;
        var limitField = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 4, VerticalOptions = LayoutOptions.Center
        };
        limitField.Add(_limit);
        limitField.Add(DocumentUi.Text(L.Get("S0644"), 12, muted: true), 1, 0);
        var limitBorder = new Border
        {
            Content = limitField, Padding = new(6, 0, 10, 0), StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 6 }, BackgroundColor = Colors.Transparent
        };
        limitBorder.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#B0C3D1"), Color.FromArgb("#49616F"));
        var limitRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8, MinimumHeightRequest = 44
        };
        limitRow.Add(DocumentUi.Text(L.Get("S0620"), 14));
        limitRow.Add(limitBorder, 1, 0);
        // The bordered field spans the last two auto columns, leaving the star column for the
        // label.
        Grid.SetColumnSpan(limitBorder, 2);
        var limitNote = DocumentUi.Text(L.Get("S0023"), 12, muted: true);
        limitNote.Margin = new(0, 6, 0, 8);

        var historyRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) },
            ColumnSpacing = 8, MinimumHeightRequest = 44
        };
        historyRow.Add(new VerticalStackLayout
        {
            Spacing = 4, VerticalOptions = LayoutOptions.Center,
            Children = { DocumentUi.Text(L.Get("S0840"), 15, bold: true), DocumentUi.Text(L.Get("S1548"), 12, muted: true) }
        });
        // The delete icon clears the history (history = true), while the plain button further down
        // clears the cached files.
        historyRow.Add(DocumentUi.IconButton(ThinIcon.Delete, L.Get("S1034"), () => ClearAsync(true)), 1, 0);

        _stack = new VerticalStackLayout
        {
            Padding = new(14, 6, 14, 20), Spacing = 12,
            Children =
            {
                ConnectionUi.SettingsButton(L.Get("S0897"), () => CloudSettingsRequested?.Invoke()),
                _connectionsSync,
                DocumentUi.Text(L.Get("S1318"), 15, bold: true, muted: true),
                DocumentUi.Card(new VerticalStackLayout
                {
                    Spacing = 7,
                    Children =
                    {
                        DocumentUi.Text(L.Get("S0406"), 15, bold: true),
                        DocumentUi.Text(L.Get("S0055"), 13, muted: true),
                        formatsButton,
                        formats
                    }
                }, new(14)),
                _cloudOptions,
                DocumentUi.Text(L.Get("S1661"), 15, bold: true, muted: true),
                DocumentUi.Card(new VerticalStackLayout
                {
                    Spacing = 0,
                    Children = { DocumentUi.Text(L.Get("S0577"), 15, bold: true), _size, limitRow, limitNote }
                }, new(14, 12)),
                DocumentUi.Button(L.Get("S1037"), () => ClearAsync(false), primary: false),
                DocumentUi.Card(historyRow, new(14, 8)),
                DocumentUi.Text(L.Get("S1041"), 12, muted: true),
                _status
            }
        };
        Content = new ScrollView { Content = _stack };
        // Runs on every Loaded, so the figures are re-read each time the view is attached again.
        Loaded += async (_, _) => await RefreshAsync();
    }
    public async Task RefreshAsync()
    {
        if (!_cloudSection)
            _connectionsSync.RefreshAsync();
        // In cloud mode a failed account lookup only swaps in a fallback text, and the method
        // returns before touching the limit or size labels.
        if (_cloudSection)
        {
            try
            {
                var accounts = await DocumentCloudAccounts.ListAsync();
                _cloudAccounts.Text = accounts.Count == 0 ? L.Get("S0391") : L.F("S1158", accounts.Count);
            }
            catch { _cloudAccounts.Text = L.Get("S0991"); }
            return;
        }
        // The field is reset to the stored limit on each refresh, which also undoes any rejected
        // or unsaved entry.
        _limit.Text = DocumentService.CacheLimit.ToString();
        try
        {
            var size = await DocumentService.Store.CacheSizeAsync();
            // Bytes are shown in MiB with at most one decimal: 5767168 bytes / 1048576 = 5.5.
            _size.Text = L.F("S0476", string.Format(L.Culture, "{0:0.#}", size.Bytes / 1048576.0), size.Files);
        }
        catch { _size.Text = L.Get("S0752"); }
    }
    async Task SaveLimitAsync()
    {
        if (_busy) return;
        // Accepts whole numbers from 150 to 2048 inclusive; "100", "3000" or non-numeric text only
        // set the status message and leave the stored limit as it is.
        if (!int.TryParse(_limit.Text, out int value) || value is < 150 or > 2048)
        {
            _status.Text = L.Get("S1614");
            return;
        }
        // An unchanged value returns silently, without a status message and without calling the
        // store.
        if (value == DocumentService.CacheLimit) return;
        _busy = true;
        _limit.IsEnabled = false;
        try
        {
            // The store gets two callbacks: one receives an estimate with Files and Bytes and
            // returns the confirmation dialog's answer, the other writes the accepted value to
            // DocumentService.CacheLimit. The saved flag picks the status text.
            bool saved = await DocumentService.Store.ChangeLimitAsync(value, estimate => AppDialogs.AlertAsync(
                Application.Current!.Windows[0].Page!,
                L.Get("S1620"),
                L.F("S0370", estimate.Files, string.Format(L.Culture, "{0:0.#}", estimate.Bytes / 1048576.0)),
                L.Get("S1496"), L.Get("S0994")), newValue => DocumentService.CacheLimit = newValue);
            await RefreshAsync();
            _status.Text = saved ? L.Get("S0625") : L.Get("S0623");
        }
        catch { await RefreshAsync(); _status.Text = L.Get("S0791"); }
        finally { _busy = false; _limit.IsEnabled = true; }
    }
    async Task ClearAsync(bool history)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var size = await DocumentService.Store.CacheSizeAsync();
            // The cache prompt shows the current size in MiB, while the history prompt uses fixed
            // text. Cancelling returns here, and finally still clears _busy.
            if (!await AppDialogs.AlertAsync(Application.Current!.Windows[0].Page!, history ? L.Get("S1036") : L.Get("S1038"), history ? L.Get("S1512") : L.F("S0157", string.Format(L.Culture, "{0:0.#}", size.Bytes / 1048576.0)), L.Get("S1030"), L.Get("S0994"))) return;
            // HistoryChanged is raised only after ForgetAsync finishes, so listeners see the
            // emptied history.
            if (history) { await DocumentService.Store.ForgetAsync(); HistoryChanged?.Invoke(); }
            else { BeforeCacheClear?.Invoke(); await DocumentService.Store.PruneAsync(true); }
            await RefreshAsync();
            _status.Text = history ? L.Get("S0537") : L.Get("S0578");
        }
        catch { _status.Text = L.Get("S0738"); }
        finally { _busy = false; }
    }
}
