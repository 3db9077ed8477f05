/*
 * Builds the assistant chat panel: a mode switcher with a collapsible hint card, a scrolling
 * message list with its own scroll track, a composer with a send/cancel button, a model row with
 * settings and clear-history buttons, and a bottom navigation bar. The panel does not contact the
 * assistant itself. It raises events for send, cancel, navigate, sign-in, clear history and
 * settings, and the host drives it back through Busy, BeginRequest, Message, LoginPrompt, Clear
 * and RefreshProvider. Every appended view passes through Append, which keeps at most 100 entries
 * and asks to scroll to the newest one. Scroll requests are coalesced by two flags, and layout
 * changes re-issue a scroll that is still pending.
 */
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>Панель встроенного AI-ассистента, размещаемая мастер-деталью на планшете и во вкладке телефона.</summary>
public sealed class AssistantPanel : ContentView
{
    /// <summary>
    /// Shared horizontal inset that lines up the message list and the composer. It is also reused
    /// as the font size and margin of the under-development label.
    /// </summary>
    private const double ContentInset = 16;

    private readonly VerticalStackLayout _messages = new() { Spacing = 12, Padding = new Thickness(ContentInset, 10) };
    private readonly ScrollView _scroll;
    /// <summary>
    /// The 58-unit right margin keeps typed text clear of the 48-wide send/busy overlay, which sits
    /// at the right edge of the same grid cell.
    /// </summary>
    private readonly Entry _input = new() { Placeholder = L.Get("S0178"), HeightRequest = 54, VerticalTextAlignment = TextAlignment.Center, ReturnType = ReturnType.Send, FontSize = 14, MaxLength = 2000, BackgroundColor = Colors.Transparent, Margin = new Thickness(10, 0, 58, 0) };
    private readonly Button _send;
    private readonly ActivityIndicator _busy = new() { Color = ThemeService.Accent, HeightRequest = 46, WidthRequest = 46, IsVisible = false, InputTransparent = true, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
    /// <summary>
    /// When set, the send button and the Return key stop sending. The button then raises
    /// CancelRequested instead.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set when a scroll to the newest message is wanted. A size change of the content or viewport
    /// retries it until the dispatched scroll clears it.
    /// </summary>
    private bool _scrollPending;
    /// <summary>
    /// True while a delayed scroll dispatch is waiting. Further requests during that time only set
    /// _scrollPending, so many rapid updates produce a single scroll.
    /// </summary>
    private bool _scrollQueued;
    /// <summary>
    /// A custom scroll indicator shown only when the content overflows. The system scroll bars are
    /// turned off on the ScrollView.
    /// </summary>
    private readonly Grid _scrollTrack = new() { WidthRequest = 10, IsVisible = false };
    private readonly Border _scrollThumb = new() { WidthRequest = 5, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 3 } };
    /// <summary>
    /// ScrollY captured when a thumb drag starts. The pan's TotalY is cumulative from that start,
    /// so each update adds to this base instead of to the current position.
    /// </summary>
    private double _dragStart;
    private readonly Label _model;
    private readonly Label _limitHint;
    private readonly Border _settings;
    private readonly Grid _root;
    private readonly Grid _navigation;
    public event Action<string>? SendRequested;
    public event Action<string>? NavigateRequested;
    public event Action? CancelRequested;
    public event Action? SignInRequested;
    public event Func<Task>? ClearHistoryRequested;
    public event Action? SettingsRequested;
    public AssistantPanel()
    {
        _scroll = new ScrollView { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Never, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
        // One button serves both roles. Busy swaps its glyph and accessibility description, and
        // this handler picks cancel or send from _isBusy.
        _send = DocumentUi.Button("↑", () =>
        {
            if (_isBusy)
                CancelRequested?.Invoke();
            else
                Send();
        }, primary: true);
        _send.FontSize = 23;
        _send.Padding = 0;
        _send.WidthRequest = _send.HeightRequest = 34;
        _send.CornerRadius = 9;
        _send.HorizontalOptions = _send.VerticalOptions = LayoutOptions.Center;
        SemanticProperties.SetDescription(_send, L.Get("S1013"));
        _model = DocumentUi.Text("YandexGPT Lite · VelriLia", 13, true);
        _limitHint = DocumentUi.Text(L.Get("S0534"), 11, secondary: true);
        // Rows: 0 title, 1 chat (shared with the under-development label), 2 composer, 3 model
        // row, 4 navigation. Column 1 stays zero-wide until ConfigureTabletLayout opens it.
        _root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(0)) }
        };
        DocumentUi.Surface(_root);
        var modes = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
        // The expanded state survives restarts. It is read from profile storage here and written
        // back on every toggle.
        var hintBody = new VerticalStackLayout
        {
            Spacing = 5,
            IsVisible = ProfileStorage.Get("assistant.hint.expanded", false),
            Children =
            {
                DocumentUi.Text(L.Get("S1619"), 12),
                _limitHint
            }
        };
        var hintHeading = new Grid { MinimumHeightRequest = 30, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(20)) } };
        hintHeading.Add(DocumentUi.Text(L.Get("S0557"), 12, true));
        // The chevron is rotated 180 degrees while the body is expanded, so it points up. The tap
        // handler keeps the rotation in step with visibility.
        var hintArrow = new ThinIconView { Icon = ThinIcon.ChevronDown, IconColor = ThemeService.Muted, WidthRequest = 18, HeightRequest = 18, VerticalOptions = LayoutOptions.Center, Rotation = hintBody.IsVisible ? 180 : 0 };
        hintHeading.Add(hintArrow, 1, 0);
        // The accessibility description reports whether the hint is expanded. It is applied once
        // below and again after each toggle.
        void SetHintHeadingState() => SemanticProperties.SetDescription(hintHeading, hintBody.IsVisible ? L.Get("S0559") : L.Get("S0558"));
        var hintTap = new TapGestureRecognizer();
        hintTap.Tapped += (_, _) => { hintBody.IsVisible = !hintBody.IsVisible; hintArrow.Rotation = hintBody.IsVisible ? 180 : 0; ProfileStorage.Set("assistant.hint.expanded", hintBody.IsVisible); SetHintHeadingState(); };
        hintHeading.GestureRecognizers.Add(hintTap);
        ClickableHover.SetIsEnabled(hintHeading, true);
        SetHintHeadingState();
        var hintContent = new VerticalStackLayout { Spacing = 5, Children = { hintHeading, hintBody } };
        var hintAccent = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions = { new ColumnDefinition(new GridLength(3)), new ColumnDefinition(GridLength.Star) },
            Children =
            {
                new BoxView { Color = ThemeService.Accent }
            }
        };
        hintAccent.Add(hintContent, 1, 0);
        var hintCard = DocumentUi.Card(hintAccent, new Thickness(10));
        hintCard.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#DBF3FA"), Color.FromArgb("#193C47"));
        var title = new VerticalStackLayout
        {
            Padding = DocumentUi.PageHeaderPadding,
            Spacing = 8,
            Children =
            {
                DocumentUi.Card(modes),
                hintCard
            }
        };
        _root.Add(title);
        var chat = new Grid();
        chat.Add(_scroll);
        _scrollTrack.HorizontalOptions = LayoutOptions.End;
        chat.Add(_scrollTrack);
        _root.Add(chat, 0, 1);
        _scrollThumb.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#64859A"), Color.FromArgb("#87A5B7"));
        _scrollTrack.Add(_scrollThumb);
        // The thumb follows scrolling and track resizes. Viewport and content resizes go through
        // UpdateChatLayout so that a pending scroll-to-latest is retried after relayout.
        _scroll.Scrolled += (_, _) => UpdateScrollThumb();
        _scroll.SizeChanged += (_, _) => UpdateChatLayout();
        _messages.SizeChanged += (_, _) => UpdateChatLayout();
        _scrollTrack.SizeChanged += (_, _) => UpdateScrollThumb();
        var thumbDrag = new PanGestureRecognizer();
        thumbDrag.PanUpdated += async (_, e) =>
        {
            // Starting a drag drops any pending auto-scroll. Later size changes then won't snap
            // the list back to the bottom while the user drags.
            if (e.StatusType == GestureStatus.Started)
            {
                _scrollPending = false;
                _dragStart = _scroll.ScrollY;
            }
            if (e.StatusType != GestureStatus.Running)
                return;
            // Thumb travel is mapped onto the scrollable distance. Example: track 400 with thumb
            // 100 gives range 300; content 1200 with viewport 400 gives 800 scrollable. A 30-unit
            // drag therefore moves 30×800/300 = 80, clamped to 0..800.
            var range = _scrollTrack.Height - _scrollThumb.HeightRequest;
            if (range <= 0)
                return;
            await _scroll.ScrollToAsync(0, Math.Clamp(_dragStart + e.TotalY * Math.Max(0, _messages.Height - _scroll.Height) / range, 0, Math.Max(0, _messages.Height - _scroll.Height)), false);
        };
        _scrollThumb.GestureRecognizers.Add(thumbDrag);
        var thumbTap = new TapGestureRecognizer();
        thumbTap.Tapped += async (_, e) =>
        {
            // A tap on the track jumps proportionally. Example: y = 100 on a 400-high track is
            // 0.25, so with 800 scrollable the list jumps to 200.
            if (e.GetPosition(_scrollTrack) is not { } position || _scrollTrack.Height <= 0)
                return;
            _scrollPending = false;
            await _scroll.ScrollToAsync(0, Math.Clamp(position.Y / _scrollTrack.Height, 0, 1) * Math.Max(0, _messages.Height - _scroll.Height), false);
        };
        _scrollTrack.GestureRecognizers.Add(thumbTap);
        var input = new Grid { Margin = new Thickness(ContentInset, 10, ContentInset, 0) };
        _input.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        _input.SetAppThemeColor(Entry.PlaceholderColorProperty, Color.FromArgb("#526E87"), Color.FromArgb("#9AB1C1"));
        // Unlike the button, the Return key never cancels. While busy it does nothing.
        _input.Completed += (_, _) => { if (!_isBusy) Send(); };
        var composer = DocumentUi.Card(_input);
        composer.StrokeThickness = 1.5;
        composer.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 };
        composer.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#E2F3FC"), Color.FromArgb("#10232D"));
        // The stroke colour depends on both focus and the app theme. Both theme variants are set
        // at once, so a theme switch needs no re-run.
        void FocusComposer(bool focused) => composer.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb(focused ? "#0075A8" : "#6B9DAF"), Color.FromArgb(focused ? "#00D9F5" : "#397D89"));
        FocusComposer(false);
        _input.Focused += (_, _) => FocusComposer(true);
        _input.Unfocused += (_, _) => FocusComposer(false);
        SemanticProperties.SetDescription(composer, L.Get("S1215"));
        input.Add(composer);
        input.Add(new Grid { WidthRequest = 48, HeightRequest = 48, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 4, 0), Children = { _send, _busy } });
        _root.Add(input, 0, 2);
        var modelRow = new Grid
        {
            Padding = new Thickness(12, 6, 14, 6),
            ColumnSpacing = 4,
            ColumnDefinitions = { new ColumnDefinition(new GridLength(40)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(44)) }
        };
        _model.MaxLines = 1;
        _model.LineBreakMode = LineBreakMode.TailTruncation;
        modelRow.Add(_model, 1, 0);
        _settings = DocumentUi.IconButton(ThinIcon.ChevronDown, L.Get("S0313"), () => SettingsRequested?.Invoke());
        modelRow.Add(_settings, 0, 0);
        var clearHistory = DocumentUi.IconButton(ThinIcon.Eraser, L.Get("S1035"), async () => { if (ClearHistoryRequested != null) await ClearHistoryRequested(); });
        DocumentUi.Surface(clearHistory, true);
        clearHistory.WidthRequest = clearHistory.HeightRequest = 44;
        clearHistory.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 };
        modelRow.Add(clearHistory, 2, 0);
        var modelTap = new TapGestureRecognizer();
        // The model name opens settings only while the settings button is enabled. Busy disables
        // that button, so the name is inert during a request.
        modelTap.Tapped += (_, _) => { if (_settings.IsEnabled) SettingsRequested?.Invoke(); };
        _model.GestureRecognizers.Add(modelTap);
        ClickableHover.SetIsEnabled(_model, true);
        _root.Add(modelRow, 0, 3);
        var development = DocumentUi.Text(L.Get("MiraUnderDevelopment"), ContentInset, secondary: true);
        development.HorizontalOptions = development.VerticalOptions = LayoutOptions.Center;
        development.HorizontalTextAlignment = TextAlignment.Center;
        development.Margin = new Thickness(ContentInset);
        development.IsVisible = false;
        _root.Add(development, 0, 1);
        // Captured by the button handlers and UpdateModeState. Index 0 is the conversational mode
        // and index 1 the under-development mode.
        var miraSelected = false;
        // Assigned empty first so the variable is definitely assigned when the click handlers
        // below capture UpdateModeState, which reads it.
        Button[] modeButtons = [];
        modeButtons = new[] { L.Get("S0135"), "MiraAI" }.Select((text, index) =>
        {
            var button = new SegmentButton { Text = text };
            button.Clicked += (_, _) => { _input.Unfocus(); miraSelected = index == 1; UpdateModeState(); };
            modes.Add(button, index, 0);
            return button;
        }).ToArray();
        void UpdateModeState()
        {
            // The second mode hides the hint, chat, composer, model row and clear button. It shows
            // the development label, which shares chat row 1.
            bool conversationalMode = !miraSelected;
            hintCard.IsVisible = clearHistory.IsVisible = conversationalMode;
            modelRow.IsVisible = input.IsVisible = chat.IsVisible = conversationalMode;
            development.IsVisible = miraSelected;
            foreach (var (button, index) in modeButtons.Select((button, index) => (button, index)))
            {
                // Parsed as (index == 1) == miraSelected. Button 0 is active when miraSelected is
                // false, and button 1 when it is true.
                bool active = index == 1 == miraSelected;
                button.BackgroundColor = active ? ThemeService.Accent : Colors.Transparent;
                button.TextColor = active ? ThemeService.OnAccent : ThemeService.Text;
            }
        }
        UpdateModeState();
        // The subscription exists only while the panel is loaded. Re-running on load also picks up
        // a theme change made while it was unloaded.
        Loaded += (_, _) => { ThemeService.Changed += UpdateModeState; UpdateModeState(); };
        Unloaded += (_, _) => ThemeService.Changed -= UpdateModeState;
        _navigation = BuildNavigation("assistant", s => NavigateRequested?.Invoke(s));
        _root.Add(_navigation, 0, 4);
        Content = _root;
    }

    /// <summary>
    /// On a tablet with results, column 0 gets a fixed listWidth and column 1 takes the rest.
    /// Example: (true, 360, false) keeps column 0 at Star and column 1 at 0, but the navigation
    /// still spans both columns.
    /// </summary>
    public void ConfigureTabletLayout(bool tablet, double listWidth, bool hasResults)
    {
        _root.ColumnDefinitions[0].Width = tablet && hasResults ? new GridLength(listWidth) : GridLength.Star;
        _root.ColumnDefinitions[1].Width = tablet && hasResults ? GridLength.Star : new GridLength(0);
        Grid.SetColumnSpan(_navigation, tablet ? 2 : 1);
    }

    /// <summary>
    /// Shows the selected connection's name. Any provider other than "builtin" gets a different
    /// limit hint.
    /// </summary>
    public void RefreshProvider(string owner)
    {
        var connection = AssistantConnections.Selected(owner);
        _model.Text = connection.Name;
        _limitHint.Text = connection.Provider != "builtin" ? L.Get("S0488") : L.Get("S0534");
    }
    /// <summary>
    /// Static, so a navigation bar can be built without a panel. Row 0 is a one-unit divider across
    /// all five columns, and row 1 holds the items.
    /// </summary>
    public static Grid BuildNavigation(string selected, Action<string> navigate)
    {
        var grid = new Grid { Padding = new Thickness(6, 7, 6, 8), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, RowDefinitions = { new RowDefinition(new GridLength(1)), new RowDefinition(GridLength.Auto) }, RowSpacing = 6 };
        var divider = new BoxView { Color = ThemeService.Muted, Opacity = .3 };
        Grid.SetColumnSpan(divider, 5);
        grid.Add(divider);
        // Each tuple is (label, route key, icon). The route key is compared with selected to
        // colour the active item and is passed to navigate on tap.
        foreach (var (item, index) in new[]
        {
            (L.Get("S0696"), "settings", ThinIcon.Settings), (L.Get("S1233"), "mail", ThinIcon.Mail), (L.Get("S0564"), "calendar", ThinIcon.Calendar), (L.Get("S0404"), "documents", ThinIcon.Document), (L.Get("S0135"), "assistant", ThinIcon.Assistant)
        }.Select((item, index) => (item, index)))
        {
            var active = selected == item.Item2;
            var normal = Color.FromArgb(active ? "#0075A8" : "#0B2854");
            var dark = active ? ThemeService.Accent : Colors.White;
            var icon = new ThinIconView
            {
                Icon = item.Item3,
                WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Center,
            };
            icon.SetAppThemeColor(ThinIconView.IconColorProperty, normal, dark);
            var label = DocumentUi.Text(item.Item1, 10, false);
            label.HorizontalOptions = LayoutOptions.Center;
            label.SetAppThemeColor(Label.TextColorProperty, normal, dark);
            var column = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    icon,
                    label
                }
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => navigate(item.Item2);
            column.GestureRecognizers.Add(tap);
            ClickableHover.SetIsEnabled(column, true);
            grid.Add(column, index, 1);
        }
        DocumentUi.NormalizeNavigation(grid, selected);
        return grid;
    }

    /// <summary>
    /// Null and whitespace-only input are ignored. The text is not cleared here; the host can use
    /// SetInput or Clear.
    /// </summary>
    private void Send()
    {
        var message = _input.Text?.Trim();
        if (!string.IsNullOrEmpty(message))
            SendRequested?.Invoke(message);
    }

    /// <summary>
    /// Besides swapping the send glyph, this makes the input read-only, disables settings and shows
    /// the spinner over the button area.
    /// </summary>
    public void Busy(bool value)
    {
        _isBusy = value;
        _input.IsReadOnly = value;
        _send.Text = value ? "■" : "↑";
        _send.FontSize = value ? 16 : 23;
        _settings.IsEnabled = !value;
        SemanticProperties.SetDescription(_send, value ? L.Get("S0951") : L.Get("S1013"));
        _busy.IsVisible = _busy.IsRunning = value;
    }

    public void SetInput(string value) => _input.Text = value;

    /// <summary>
    /// Removes every message and the typed text. The scroll flags are left as they are.
    /// </summary>
    public void Clear()
    {
        _messages.Clear();
        _input.Text = string.Empty;
    }

    /// <summary>
    /// The thumb is recomputed right away because the content height shrinks when the card goes.
    /// </summary>
    public void RemoveCard(AssistantRequestCard card)
    {
        _messages.Remove(card);
        UpdateScrollThumb();
    }

    /// <summary>
    /// Hooks the card's ContentUpdated to ScrollToLatest, so growing content keeps the newest
    /// output in view.
    /// </summary>
    public AssistantRequestCard BeginRequest(string message)
    {
        var card = new AssistantRequestCard(message);
        card.ContentUpdated += ScrollToLatest;
        Append(card);
        return card;
    }

    /// <summary>
    /// Same layout for both speakers: a 28-wide icon column, then a padded card. Only the icon
    /// shows who is speaking.
    /// </summary>
    public void Message(string text, bool user = false)
    {
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(28)), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        row.Add(new ThinIconView { Icon = user ? ThinIcon.User : ThinIcon.Assistant, WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Start, IconColor = ThemeService.Muted });
        row.Add(DocumentUi.Card(DocumentUi.Text(text, 14), new Thickness(12)), 1, 0);
        Append(row);
    }

    /// <summary>
    /// The sign-in button is appended as its own list entry after the message, so it counts toward
    /// the 100-entry limit.
    /// </summary>
    public void LoginPrompt()
    {
        Message(L.Get("S0137"));
        Append(DocumentUi.Button(L.Get("S0248"), () => SignInRequested?.Invoke(), true));
    }

    /// <summary>
    /// Oldest entries are dropped first. Example: adding a 101st view removes index 0, which keeps
    /// the count at 100.
    /// </summary>
    private void Append(View view)
    {
        _messages.Add(view);
        while (_messages.Count > 100)
            _messages.RemoveAt(0);
        ScrollToLatest();
    }

    private void UpdateScrollThumb()
    {
        var content = _messages.Height;
        var viewport = _scroll.Height;
        var track = _scrollTrack.Height;
        // The track shows only when content exceeds the viewport by more than one unit. That also
        // keeps content − viewport positive for the division below.
        _scrollTrack.IsVisible = content > viewport + 1 && viewport > 0;
        if (!_scrollTrack.IsVisible || track <= 0)
            return;
        // Thumb height is proportional to the visible fraction, with a minimum of 28 and a maximum
        // of the track height. Example: track 400, viewport 400, content 1600 gives 100; content
        // 10000 gives 16, raised to 28.
        _scrollThumb.HeightRequest = Math.Min(track, Math.Max(28, track * viewport / content));
        // The scroll fraction 0..1 is placed on the thumb's travel. Example: ScrollY 600 of 1200
        // scrollable on a 400 track with a 100 thumb gives 0.5×300 = 150.
        _scrollThumb.TranslationY = Math.Clamp(_scroll.ScrollY / (content - viewport), 0, 1) * (track - _scrollThumb.HeightRequest);
    }

    private void UpdateChatLayout()
    {
        UpdateScrollThumb();
        if (_scrollPending)
            ScrollToLatest();
    }

    /// <summary>
    /// Marks a scroll as wanted and, unless one is already queued, dispatches it after 16 ms. The
    /// delay lets the newly added view be laid out before scrolling to it.
    /// </summary>
    private void ScrollToLatest()
    {
        _scrollPending = true;
        if (_scrollQueued)
            return;
        _scrollQueued = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(16), async () =>
        {
            // Cleared before the await, so requests arriving during the scroll queue a new
            // dispatch.
            _scrollQueued = false;
            try
            {
                // Skips the scroll when the panel is hidden, the ScrollView has no handler, or the
                // list is empty. The finally block still clears _scrollPending.
                if (!IsVisible || _scroll.Handler == null || !_messages.Children.Any())
                    return;
                // Scrolls to the end of the last child, so a tall final card has its bottom in
                // view.
                await _scroll.ScrollToAsync((Element)_messages.Children.Last(), ScrollToPosition.End, false);
                UpdateScrollThumb();
            }
            catch (InvalidOperationException) when (!IsVisible || _scroll.Handler == null)
            {
            }
            finally
            {
                // Clearing here, whether the scroll succeeded, was skipped or was swallowed, stops
                // UpdateChatLayout from re-issuing it. An exception thrown while still visible and
                // attached is not caught.
                _scrollPending = false;
            }
        });
    }
}
