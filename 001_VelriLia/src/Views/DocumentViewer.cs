/*
 * Shows a document's rendered preview one page at a time, and draws loading, consent, cancel and
 * error states over the page area. OpenAsync stops any earlier session, stores a loader delegate
 * and starts LoadAsync. LoadAsync runs the loader and, when no preview file exists, asks the user
 * before converting the document. It then records the document in history and renders the current
 * page. Page turns re-render through the same cancellation source, while zoom only resizes the
 * single Image. A session counter and a render version counter let late async work see that it was
 * superseded and drop its result.
 */
using VelriLia.Models;
using VelriLia.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace VelriLia.Views;

public sealed class DocumentViewer : ContentView
{
    private readonly Label _title;
    private readonly Label _subtitle;
    private readonly Label _pages;
    private readonly Label _scale;
    private readonly Image _image;
    private readonly ScrollView _scroll;
    private readonly VerticalStackLayout _state;
    private readonly Grid _stateLayer;
    private readonly Grid _menuLayer;
    private readonly Grid _toolbar;
    private readonly Border _previous;
    private readonly Border _next;
    private readonly Button _mail;
    /// <summary>
    /// The token source for the current load; page renders reuse its token, and ChangePage does
    /// nothing while it is null.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Kept after loading so the retry buttons can call LoadAsync again without reopening.
    /// </summary>
    private Func<CancellationToken, Task<RecentDocument>>? _loader;
    private RecentDocument? _document;
    /// <summary>
    /// Zero-based index of the shown page; a retry keeps it.
    /// </summary>
    private int _page;
    /// <summary>
    /// Stays zero until a page has rendered, which blocks page changes and fit resizing.
    /// </summary>
    private int _pageCount;
    /// <summary>
    /// Multiplier on a 794-unit base width, held between .5 and 3, and ignored while _fit is true.
    /// </summary>
    private double _zoom = 1;
    /// <summary>
    /// Page height divided by width, used for the image height until the first render replaces it.
    /// </summary>
    private double _ratio = 1.414;
    private bool _fit = true;
    /// <summary>
    /// True while a render is pending, so page buttons cannot queue overlapping renders.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Bumped by every render and by Stop; a render whose captured value no longer matches discards
    /// its output.
    /// </summary>
    private int _renderVersion;
    /// <summary>
    /// Bumped by every load and by Stop; async work compares its captured copy before touching the
    /// UI.
    /// </summary>
    private int _session;
    /// <summary>
    /// Viewport width at the last fit resize, compared against new widths in SizeChanged.
    /// </summary>
    private double _lastViewport;

    public event Action? BackRequested;
    public event Action? FullScreenRequested;
    public event Action<RecentDocument>? MailRequested;
    public event Action? HistoryChanged;

    /// <summary>메일 화면 위에여도 현재 창의 Window.Page에 붙는다.</summary>
    private Page Host => Application.Current!.Windows[0].Page;

    /// <summary>
    /// Builds three rows (header, page body, toolbar) plus a menu layer spanning all rows, which is
    /// added last so it draws on top.
    /// </summary>
    public DocumentViewer()
    {
        _title = DocumentUi.Text(L.Get("S0401"), 17, true);
        _subtitle = DocumentUi.Text("", 11, muted: true);
        _pages = DocumentUi.Text("");
        _scale = DocumentUi.Text("");
        _image = new Image { Aspect = Aspect.Fill, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start, BackgroundColor = Colors.White };
        _scroll = new ScrollView { Orientation = ScrollOrientation.Both };
        _state = new VerticalStackLayout { Spacing = 14, Padding = 24, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, MaximumWidthRequest = 480 };
        _stateLayer = new Grid();
        _menuLayer = new Grid { IsVisible = false };
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EFF8FD"), Color.FromArgb("#141C23"));

        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        var header = new Grid
        {
            Padding = new Thickness(10, 10),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)
            },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 4
        };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), () => BackRequested?.Invoke()));
        _title.LineBreakMode = LineBreakMode.TailTruncation;
        _subtitle.LineBreakMode = LineBreakMode.TailTruncation;
        header.Add(new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center, Children = { _title, _subtitle } }, 1, 0);
        header.Add(DocumentUi.IconButton(ThinIcon.Download, L.Get("S1502"), () => SafeActionAsync(SaveOriginalAsync)), 2, 0);
        header.Add(DocumentUi.IconButton(ThinIcon.More, L.Get("S0359"), ToggleMenu), 3, 0);

        // Hidden until a loaded document has FromMail set; it sits under the title in the header's
        // second row.
        _mail = DocumentUi.Button(L.Get("S0546"), () => { if (_document is not null) MailRequested?.Invoke(_document); }, false);
        _mail.HeightRequest = 32;
        _mail.FontSize = 12;
        _mail.IsVisible = false;
        header.Add(_mail, 1, 1);
        root.Add(header);

        _scroll.Content = _image;
        _scroll.Margin = new Thickness(12, 0);
        _scroll.SizeChanged += (_, _) =>
        {
            // Refits only in fit mode, after a page has rendered, and when the width moved by more
            // than 2, so small jitter does not resize the image again.
            if (_fit && Math.Abs(_scroll.Width - _lastViewport) > 2 && _document is not null && _pageCount > 0)
            {
                _lastViewport = _scroll.Width;
                UpdateImageSize();
            }
        };
        var body = new Grid();
        body.Add(_scroll);
        DocumentUi.Surface(_stateLayer);
        _stateLayer.Add(_state);
        // Added after the scroll view so the state layer covers the page whenever it is visible.
        body.Add(_stateLayer);
        root.Add(body, 0, 1);

        _toolbar = new Grid
        {
            Padding = new Thickness(8, 6),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 2
        };
        _previous = DocumentUi.IconButton(ThinIcon.ChevronLeft, L.Get("S1257"), () => ChangePage(-1));
        _next = DocumentUi.IconButton(ThinIcon.ChevronRight, L.Get("S1426"), () => ChangePage(1));
        _pages.HorizontalTextAlignment = TextAlignment.Center;
        _toolbar.Add(_previous);
        _toolbar.Add(_pages, 1, 0);
        _toolbar.Add(_next, 2, 0);
        var minus = DocumentUi.Button("−", () => ChangeZoom(-.25), false);
        minus.WidthRequest = 36;
        minus.Padding = 0;
        minus.BackgroundColor = Colors.Transparent;
        var plus = DocumentUi.Button("+", () => ChangeZoom(.25), false);
        plus.WidthRequest = 36;
        plus.Padding = 0;
        plus.BackgroundColor = Colors.Transparent;
        _toolbar.Add(minus, 3, 0);
        _toolbar.Add(_scale, 4, 0);
        _toolbar.Add(plus, 5, 0);
        // Fit mode also resets zoom to 1, so a later zoom step starts from 100%.
        _toolbar.Add(DocumentUi.IconButton(ThinIcon.FitWidth, L.Get("S1120"), () => { _fit = true; _zoom = 1; UpdateImageSize(); }), 6, 0);
        var full = DocumentUi.IconButton(ThinIcon.Expand, L.Get("S1332"), () => FullScreenRequested?.Invoke());
        full.IsVisible = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;
        _toolbar.Add(full, 7, 0);
        root.Add(_toolbar, 0, 2);
        // Spans the header, body and toolbar rows so its scrim covers the whole viewer.
        Grid.SetRowSpan(_menuLayer, 3);
        root.Add(_menuLayer);
        Content = root;
    }

    /// <summary>
    /// Bumping both counters makes any pending load or render return without touching the UI.
    /// Cancelling then ends its awaits.
    /// </summary>
    public void Stop()
    {
        _session++;
        _renderVersion++;
        _work?.Cancel();
        _work?.Dispose();
        _work = null;
        _image.Source = null;
        _document = null;
        _loader = null;
        _pageCount = 0;
        _menuLayer.IsVisible = false;
        // Clears the hash that LoadAsync set for the open document.
        DocumentService.Store.ProtectedHash = null;
    }

    /// <summary>
    /// Stops the previous document first, then resets page, zoom and fit before loading the new
    /// one.
    /// </summary>
    public Task OpenAsync(string name, Func<CancellationToken, Task<RecentDocument>> loader)
    {
        Stop();
        _title.Text = name;
        _subtitle.Text = "";
        _loader = loader;
        _page = 0;
        _zoom = 1;
        _fit = true;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Also the retry path, so any earlier source is cancelled and replaced before the loader
        // runs again.
        _work?.Cancel();
        _work?.Dispose();
        _work = new CancellationTokenSource();
        var token = _work.Token;
        var session = ++_session;
        _menuLayer.IsVisible = false;
        ShowState(L.Get("S0975"), L.Get("S0440"), busy: true);
        try
        {
            var document = await _loader!(token);
            token.ThrowIfCancellationRequested();
            // A newer load or a Stop happened during the await; its state wins.
            if (session != _session) return;
            _document = document;
            DocumentService.Store.ProtectedHash = document.Hash;
            _title.Text = document.Name;
            // Non-PDF names get an extra localized suffix on the source text.
            _subtitle.Text = document.SourceText + (DocumentPreviewPolicy.IsPdf(document.Name) ? "" : L.Get("S0004"));
            _mail.IsVisible = document.FromMail;

            // PDFs must already have a preview. Other formats need a signed-in cloud account and
            // explicit consent before conversion.
            if (!File.Exists(DocumentService.Store.PreviewPath(document)))
            {
                if (DocumentPreviewPolicy.IsPdf(document.Name))
                    throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
                await CloudAccountService.Current.InitializeAsync();
                if (!CloudAccountService.Current.IsSignedIn)
                    throw DocumentPreviewPolicy.Error("AUTH-EXPIRED");
                // Continuations run asynchronously, so the rest of the load does not run inside
                // the button's click handler.
                var consent = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                ShowState(L.F("S0984", document.Name), L.Get("S0378"), new (string, Action)[]
                {
                    (L.Get("S0982"), () => consent.TrySetResult(true)),
                    (L.Get("S0994"), () => consent.TrySetResult(false))
                });
                // WaitAsync ties the prompt to the token, so Stop or a new load ends the wait with
                // OperationCanceledException.
                if (!await consent.Task.WaitAsync(token))
                {
                    ShowCancelled();
                    return;
                }
                ShowState(L.Get("S0335"), L.Get("S1260"), busy: true);
                await DocumentService.ConvertAsync(document, token);
            }
            token.ThrowIfCancellationRequested();
            // Conversion can take long, so staleness is checked again before history and
            // rendering.
            if (session != _session) return;
            await DocumentService.Store.TouchAsync(document);
            HistoryChanged?.Invoke();
            await RenderAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Cancellations from superseded sessions are silent; only the current one shows the
            // retry screen.
            if (session == _session) ShowCancelled();
        }
        catch (Exception ex)
        {
            if (session == _session) await ShowErrorAsync(ex);
        }
    }

    private void ShowCancelled()
    {
        // Retry reuses the stored loader and page; the returned task is discarded.
        ShowState(L.Get("S0980"), L.Get("S1639"), new (string, Action)[] { (L.Get("S1135"), () => LoadAsync()), (L.Get("S0664"), () => BackRequested?.Invoke()) });
    }

    /// <summary>
    /// Swaps the page and toolbar out for a centered message. The first action is styled as
    /// primary. Busy states add a spinner and a cancel button that cancels _work, which surfaces as
    /// OperationCanceledException in the load or render.
    /// </summary>
    private void ShowState(string title, string description, (string Text, Action Action)[]? actions = null, bool busy = false)
    {
        _stateLayer.IsVisible = true;
        _toolbar.IsVisible = false;
        _scroll.IsVisible = false;
        _state.Clear();
        if (busy) _state.Add(new ActivityIndicator { IsRunning = true, WidthRequest = 40, HeightRequest = 40, Color = ThemeService.Accent, HorizontalOptions = LayoutOptions.Center });
        var titleLabel = DocumentUi.Text(title, 20, true);
        titleLabel.HorizontalTextAlignment = TextAlignment.Center;
        var text = DocumentUi.Text(description, 14, muted: true);
        text.HorizontalTextAlignment = TextAlignment.Center;
        _state.Add(titleLabel);
        _state.Add(text);
        if (actions is not null)
            for (var index = 0; index < actions.Length; index++)
                _state.Add(DocumentUi.Button(actions[index].Text, actions[index].Action, index == 0));
        if (busy)
            _state.Add(DocumentUi.Button(L.Get("S0994"), () => _work?.Cancel(), false));
    }

    private async Task ShowErrorAsync(Exception exception)
    {
        // Any other exception becomes PREVIEW-UNAVAILABLE, so its own message never reaches the
        // screen.
        var error = exception as DocumentPreviewException ?? DocumentPreviewPolicy.Error("PREVIEW-UNAVAILABLE");
        var actions = new List<(string, Action)>();
        // Expired sign-in adds a button that opens the account page modally, and the retry button
        // gets a different label.
        if (error.Code == "AUTH-EXPIRED")
            actions.Add((L.Get("S0247"), () => SafeActionAsync(async () => await Navigation.PushModalAsync(new CloudAccountPage()))));
        actions.Add((error.Code == "AUTH-EXPIRED" ? L.Get("S1136") : L.Get("S1135"), () => LoadAsync()));
        // Opening externally is offered only when the original file is on disk.
        if (_document is not null && File.Exists(DocumentService.Store.OriginalPath(_document)))
            actions.Add((L.Get("S0986"), () => SafeActionAsync(OpenExternalAsync)));
        actions.Add((L.Get("S0989"), () => BackRequested?.Invoke()));
        ShowState(L.Get("S0758"), error.Message, actions.ToArray());
        _state.Add(DocumentUi.Text(error.Code, 11, muted: true));
        // Only the error code is logged, wrapped in a new exception; the original exception is not
        // passed on.
        await ErrorLogService.LogAsync(new InvalidOperationException(error.Code), "documents.preview");
    }

    /// <summary>
    /// Renders _page from the preview file and shows it, or returns early if a newer render or
    /// session began meanwhile.
    /// </summary>
    private async Task RenderAsync(CancellationToken token)
    {
        if (_document is null) return;
        var version = ++_renderVersion;
        var session = _session;
        _rendering = true;
        // Navigation stays disabled until this render finishes and sets the real limits.
        _previous.IsEnabled = _next.IsEnabled = false;
        ShowState(L.Get("S0976"), "", busy: true);
        PdfPageImage page;
        try
        {
            page = await PdfPageRenderer.RenderAsync(DocumentService.Store.PreviewPath(_document), _page, 1600, token);
            if (version != _renderVersion || session != _session) return;
            token.ThrowIfCancellationRequested();
            _pageCount = page.PageCount;
            // Pulls the index back into the reported range, e.g. index 5 in a 3-page file becomes
            // 2.
            _page = Math.Clamp(_page, 0, _pageCount - 1);
            // A page 1600 wide and 2263 tall gives a ratio of about 1.414.
            _ratio = page.Height / page.Width;
            // The factory creates a fresh stream over the same bytes each time the image asks, so
            // the source can be read again.
            _image.Source = ImageSource.FromStream(() => new MemoryStream(page.Png, false));
            _stateLayer.IsVisible = false;
            _scroll.IsVisible = true;
            _toolbar.IsVisible = true;
            _pages.Text = $"{_page + 1} / {_pageCount}";
            UpdateImageSize();
            _previous.IsEnabled = _page > 0;
            _next.IsEnabled = _page + 1 < _pageCount;
            // Each page starts scrolled to the top-left, without animation.
            await _scroll.ScrollToAsync(0, 0, false);
        }
        finally { if (version == _renderVersion) _rendering = false; }
    }

    private void ChangePage(int delta)
    {
        // Ignored during a render, before any load, or when no page count is known.
        if (_rendering || _work is null || _pageCount == 0) return;
        // Clamping turns a step past either end into a re-render of the same page, e.g. page 0
        // with delta -1.
        _page = Math.Clamp(_page + delta, 0, _pageCount - 1);
        _ = RenderSafelyAsync();
    }

    /// <summary>
    /// Fire-and-forget wrapper for page turns, using the load's token so Stop or the cancel button
    /// also cancels renders. Errors are handled as in LoadAsync.
    /// </summary>
    private async Task RenderSafelyAsync()
    {
        var session = _session;
        try { await RenderAsync(_work!.Token); }
        catch (OperationCanceledException) { if (session == _session) ShowCancelled(); }
        catch (Exception ex) { if (session == _session) await ShowErrorAsync(ex); }
    }

    private void ChangeZoom(double delta)
    {
        _fit = false;
        // Steps of .25 stop at the ends, e.g. 2.75 + .25 gives 3 and a further plus stays at 3.
        _zoom = Math.Clamp(_zoom + delta, .5, 3);
        UpdateImageSize();
    }

    private void UpdateImageSize()
    {
        // Before the scroll view is laid out, the fallback is the view width minus its 12-unit
        // side margins, at least 280.
        var viewport = _scroll.Width > 0 ? _scroll.Width : Math.Max(280, Width - 24);
        // At zoom 1.25 the width is 992.5, and with ratio 1.414 the height is about 1403.
        var width = _fit ? viewport : 794 * _zoom;
        _image.WidthRequest = width;
        _image.HeightRequest = width * _ratio;
        // Fit mode shows a label; otherwise zoom is formatted as a whole percentage.
        _scale.Text = _fit ? L.Get("S1119") : $"{_zoom:P0}";
        _scale.FontSize = _fit ? 10 : 12;
    }

    /// <summary>
    /// A no-op when no document is loaded.
    /// </summary>
    private Task SaveOriginalAsync() => _document is null ? Task.CompletedTask : DocumentService.SaveAsync(DocumentService.Store.OriginalPath(_document), _document.Name);

    private async Task OpenExternalAsync()
    {
        if (_document is null) return;
        var path = DocumentService.Store.OriginalPath(_document);
        // The file is rechecked because the menu calls this even when no original exists.
        if (!File.Exists(path)) throw DocumentPreviewPolicy.Error("PREVIEW-MISSING");
        if (!await AppDialogs.AlertAsync(Host, L.Get("S0988"), L.Get("S0977"), L.Get("S0982"), L.Get("S0994")))
            return;
        // After the user confirms, the file is marked as downloaded and prepared under the
        // document's name, then handed to the system launcher with its content type.
        await MailSecurity.MarkDownloadedAsync(path);
        var openPath = await ExternalFileAccess.PrepareAsync(path, _document.Name);
        await Launcher.Default.OpenAsync(new OpenFileRequest(_document.Name, new ReadOnlyFile(openPath, DocumentPreviewPolicy.ContentType(_document.Name))));
    }

    /// <summary>
    /// Hides the menu first. Preview errors show their own message; any other failure shows a
    /// generic one.
    /// </summary>
    private async Task SafeActionAsync(Func<Task> action)
    {
        _menuLayer.IsVisible = false;
        try { await action(); }
        catch (Exception ex) { await AppDialogs.AlertAsync(Host, L.Get("S0401"), ex is DocumentPreviewException preview ? preview.Message : L.Get("S0731"), L.Get("S0463")); }
    }

    /// <summary>
    /// A second tap closes the menu. Opening it rebuilds the items, so they reflect the current
    /// document and which files exist.
    /// </summary>
    private void ToggleMenu()
    {
        if (_menuLayer.IsVisible) { _menuLayer.IsVisible = false; return; }
        if (_document is null) return;
        var document = _document;   // 비동기 호출 중 Stop()되어도 $"…{null}" 프롬프트가 새지 않게 지역 고정
        _menuLayer.Clear();
        var scrim = new BoxView { Color = Colors.Black, Opacity = .2 };
        // Tapping outside the card closes the menu.
        scrim.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _menuLayer.IsVisible = false) });
        _menuLayer.Add(scrim);
        var list = new VerticalStackLayout { Spacing = 4 };
        Item(L.Get("S1502"), SaveOriginalAsync);
        // Saving the preview as a PDF is offered only for non-PDF documents whose converted
        // preview exists.
        if (!DocumentPreviewPolicy.IsPdf(document.Name) && File.Exists(DocumentService.Store.PreviewPath(document)))
            Item(L.Get("S1493"), () => DocumentService.SaveAsync(DocumentService.Store.PreviewPath(document), Path.GetFileNameWithoutExtension(document.Name) + ".pdf"));
        Item(L.Get("S0986"), OpenExternalAsync);
        if (document.FromMail) Item(L.Get("S1077"), () => { MailRequested?.Invoke(document); return Task.CompletedTask; });
        // Removes the document from the stored history and notifies listeners; the viewer stays
        // open.
        Item(L.Get("S1557"), async () => { await DocumentService.Store.ForgetAsync(document.Id); HistoryChanged?.Invoke(); });
        var card = DocumentUi.Card(list, 8);
        card.Margin = new Thickness(12, 58, 12, 0);
        card.VerticalOptions = LayoutOptions.Start;
        card.HorizontalOptions = LayoutOptions.End;
        // Keeps the card between 260 and 340 wide, e.g. a view 300 wide gives 276.
        card.WidthRequest = Math.Max(260, Math.Min(340, Width - 24));
        _menuLayer.Add(card);
        _menuLayer.IsVisible = true;

        // Every item runs through SafeActionAsync, so choosing one also closes the menu.
        void Item(string label, Func<Task> action) => list.Add(DocumentUi.Button(label, () => SafeActionAsync(action), false));
    }
}
