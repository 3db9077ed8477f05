/*
 * Builds a modal settings page for Telegram notifications: an on/off switch, a bot card with a
 * connect button, a daily time and time zone picker, a save button and a connection check. The
 * stored settings come from TelegramNotificationService through LoadAsync each time the page
 * appears. They are kept in _state plus the editable copies _time and _zone. Edits only mark the
 * status label as unsaved through Changed, which _loading silences while values are set from code.
 * Every async action runs through Run, whose _busy flag allows one at a time. The two pickers
 * share one overlay popup that Popup places next to the tapped row.
 */
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class TelegramSettingsPage : ContentPage
{
    /// <summary>
    /// Toggling this outside a load shows or hides the options block and marks the page unsaved;
    /// nothing is sent until Save.
    /// </summary>
    private readonly Switch _enabled = new() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, WidthRequest = 44, MinimumWidthRequest = 0 };
    /// <summary>
    /// _timeValue and _zoneValue show what UpdateValues formats; _status shows the unsaved marker,
    /// load errors or the failure text set by Run.
    /// </summary>
    private readonly Label _timeValue = DocumentUi.Text("08:00", 14, true), _zoneValue = DocumentUi.Text("", 13, isMuted: true), _botStatus = DocumentUi.Text(L.Get("S0152"), 12, isMuted: true), _status = DocumentUi.Text(L.Get("S0455"), 12, isMuted: true);
    private readonly Label _checkLabel = DocumentUi.Text(L.Get("S1278"), 13), _checkResult = DocumentUi.Text("", 12, isMuted: true);
    /// <summary>
    /// The fixed color here is replaced by a theme-dependent one in the constructor.
    /// </summary>
    private readonly ActivityIndicator _checkProgress = new() { WidthRequest = 18, HeightRequest = 18, IsVisible = false, Color = Color.FromArgb("#00D9F5") };
    private readonly ThinIconView _checkIcon = Icon(ThinIcon.Refresh, 18);
    private readonly VerticalStackLayout _options = new() { Spacing = 10 };
    private readonly VerticalStackLayout _content = new() { Spacing = 12, Padding = new Thickness(16, 4, 16, 20) };
    /// <summary>
    /// Row 0 holds the header and row 1 the scroll view, and the overlay spans both; the 402 width
    /// is lowered on small windows in SizeChanged.
    /// </summary>
    private readonly Grid _pane = new() { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) }, HorizontalOptions = LayoutOptions.Start, WidthRequest = 402 };
    /// <summary>
    /// Starts hidden; ZIndex 20 keeps it above the scroll content, and it holds a full-size scrim
    /// and the shared _popup.
    /// </summary>
    private readonly AbsoluteLayout _overlay = new() { IsVisible = false, ZIndex = 20 };
    /// <summary>
    /// One _popup border is reused by both pickers, which only swap its Content; _timeRow and
    /// _zoneRow are the anchors it is placed against.
    /// </summary>
    private readonly Border _popup, _timeRow, _zoneRow;

    /// <summary>
    /// Null until the first LoadAsync completes; SaveAsync and ConnectAsync return early while it
    /// is null, and Run enables Save only once it is set.
    /// </summary>
    private TelegramNotificationService.State? _state;
    private TimeSpan _time = new(8, 0, 0);
    private string _zone = TelegramNotificationService.LocalZone;
    /// <summary>
    /// _loading is true while fields are assigned from loaded state, so the toggle handler and
    /// Changed do nothing; _busy blocks Run, the pickers and the back button during an action.
    /// </summary>
    private bool _loading, _busy;
    private readonly Button _save;
    private readonly Button _connect;

    public TelegramSettingsPage()
    {
        _checkProgress.SetAppThemeColor(ActivityIndicator.ColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));

        DocumentUi.Surface(this, false);
        Shell.SetNavBarIsVisible(this, false);

        Grid header = new() { ColumnDefinitions = { new(40), new(GridLength.Star) }, ColumnSpacing = 6, Padding = DocumentUi.PageHeaderPadding };
        // Back does nothing while an action started by Run is still pending.
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => { if (!_busy) await Navigation.PopModalAsync(); }));
        header.Add(DocumentUi.PageTitle("Telegram"), 1);
        _pane.Add(header);

        Grid enabledRow = new() { ColumnDefinitions = { new(26), new(GridLength.Star), new(52) }, ColumnSpacing = 10, Padding = new(14, 12) };
        enabledRow.Add(Icon(ThinIcon.Telegram, 24));
        VerticalStackLayout enabledText = new() { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        enabledText.Add(DocumentUi.Text(L.Get("S1560"), 14, true));
        enabledText.Add(DocumentUi.Text(L.Get("S1100"), 12, isMuted: true));
        enabledRow.Add(enabledText, 1);
        enabledRow.Add(_enabled, 2);
        _content.Add(DocumentUi.Card(enabledRow));

        _options.Add(Section(L.Get("S1150")));
        VerticalStackLayout botCard = new() { Spacing = 12, Padding = 14 };
        Grid botRow = new() { ColumnDefinitions = { new(46), new(GridLength.Star) }, ColumnSpacing = 12 };
        Image avatar = new() { Source = "telegram_bot_avatar.png", Aspect = Aspect.AspectFill, WidthRequest = 46, HeightRequest = 46, Clip = new Microsoft.Maui.Controls.Shapes.EllipseGeometry { Center = new(23, 23), RadiusX = 23, RadiusY = 23 }, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(avatar, L.Get("S0628"));
        botRow.Add(avatar);
        VerticalStackLayout names = new() { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        names.Add(DocumentUi.Text("@VelriLia_bot", 15, true));
        names.Add(_botStatus);
        botRow.Add(names, 1);
        botCard.Add(botRow);
        // Routed through Run so a connect cannot overlap a load, save or check.
        _connect = DocumentUi.Button(L.Get("S1171"), async () => await Run(ConnectAsync), true);
        botCard.Add(_connect);
        _options.Add(DocumentUi.Card(botCard));

        Label help = DocumentUi.Text(L.Get("S0022"), 12, isMuted: true);
        help.IsVisible = false;
        ThinIconView helpArrow = Icon(ThinIcon.ChevronDown, 18);
        // Each tap flips the help text and turns the arrow 180 degrees while it is open.
        _options.Add(Link(L.Get("S1181"), () =>
        {
            help.IsVisible = !help.IsVisible;
            helpArrow.Rotation = help.IsVisible ? 180 : 0;
        }, helpArrow));
        _options.Add(help);

        _options.Add(Section(L.Get("S1561")));
        VerticalStackLayout schedule = new() { Spacing = 0 };
        _timeValue.HorizontalTextAlignment = TextAlignment.End;
        _zoneValue.HorizontalTextAlignment = TextAlignment.End;
        // Keeps both values on one right-aligned line so a long zone name cannot push the row
        // taller.
        _timeValue.LineBreakMode = _zoneValue.LineBreakMode = LineBreakMode.NoWrap;
        _timeValue.MaxLines = _zoneValue.MaxLines = 1;
        _timeValue.VerticalOptions = _zoneValue.VerticalOptions = LayoutOptions.Center;
        // Only the time row uses the pill style; the zone value is a plain width-capped label.
        _timeRow = SettingRow(ThinIcon.Clock, L.Get("S0255"), _timeValue, OpenTime, true);
        _zoneRow = SettingRow(ThinIcon.Globe, L.Get("S1669"), _zoneValue, OpenZones, false);
        schedule.Add(_timeRow);
        BoxView divider = Divider();
        divider.Margin = new(14, 0);
        schedule.Add(divider);
        schedule.Add(_zoneRow);
        _options.Add(DocumentUi.Card(schedule));
        _content.Add(_options);

        Label privacy = DocumentUi.Text(L.Get("S1101"), 12, isMuted: true);
        privacy.IsVisible = false;
        ThinIconView privacyArrow = Icon(ThinIcon.ChevronDown, 18);
        Grid privacyRow = new() { ColumnDefinitions = { new(24), new(GridLength.Star), new(44) }, ColumnSpacing = 10, Padding = new(14, 10) };
        privacyRow.Add(Icon(ThinIcon.Shield, 24));
        privacyRow.Add(DocumentUi.Text(L.Get("S0553"), 14), 1);
        privacyRow.Add(privacyArrow, 2);
        Tap(privacyRow, () => { privacy.IsVisible = !privacy.IsVisible; privacyArrow.Rotation = privacy.IsVisible ? 180 : 0; });
        _content.Add(DocumentUi.Card(privacyRow));
        _content.Add(privacy);
        _content.Add(DocumentUi.Text(L.Get("S1102"), 12, isMuted: true));
        _content.Add(_status);

        // SaveAsync's bool result is not used here; the return value only matters to ConnectAsync.
        _save = DocumentUi.Button(L.Get("S1497"), async () => await Run(async () => await SaveAsync()), true);
        _content.Add(_save);

        Grid check = new()
        {
            ColumnDefinitions = { new(18), new(GridLength.Auto) },
            ColumnSpacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            MinimumHeightRequest = 44,
            Padding = new(8, 4)
        };
        check.Add(_checkIcon);
        check.Add(_checkProgress);
        check.Add(_checkLabel, 1);
        SemanticProperties.SetDescription(check, L.Get("S1279"));
        // Goes through Run, so taps during another action are ignored rather than queued.
        Tap(check, async () => await Run(CheckConnectionAsync));
        _content.Add(check);
        _checkResult.IsVisible = false;
        _checkResult.HorizontalTextAlignment = TextAlignment.Center;
        _content.Add(_checkResult);

        // During LoadAsync the switch is set from code and this handler is skipped, so loading
        // does not mark the page unsaved.
        _enabled.Toggled += (_, _) =>
        {
            if (!_loading)
            {
                _options.IsVisible = _enabled.IsToggled;
                Changed();
            }
        };

        ScrollView scroll = new() { Content = _content };
        // Scrolling moves the anchor rows, which would leave an open popup in the wrong place, so
        // it is closed instead.
        scroll.Scrolled += (_, _) => _overlay.IsVisible = false;
        _pane.Add(scroll, 0, 1);

        // Proportional bounds (0,0,1,1) with all flags make the transparent scrim cover the whole
        // overlay, so a tap outside the popup closes it.
        BoxView scrim = new() { Color = Colors.Transparent, BackgroundColor = Colors.Transparent };
        Tap(scrim, () => _overlay.IsVisible = false);
        AbsoluteLayout.SetLayoutBounds(scrim, new(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(scrim, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        _overlay.Add(scrim);
        _popup = DocumentUi.Card(new Grid(), 6);
        _popup.StrokeThickness = 1;
        _popup.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#B8CEE0"), Color.FromArgb("#397D89"));
        _overlay.Add(_popup);
        _pane.Add(_overlay);
        // Spanning both rows lets the overlay cover the header as well as the scroll area.
        Grid.SetRowSpan(_overlay, 2);

        Content = _pane;
        SizeChanged += (_, _) =>
        {
            // Width is 0 before the first layout, so the cap is applied only once a real width is
            // known.
            if (Width > 0) _pane.WidthRequest = Math.Min(402, Width);
            _overlay.IsVisible = false;
        };
        // Shows the default 08:00 and local zone until LoadAsync replaces them.
        UpdateValues();
    }

    /// <summary>
    /// Chevrons get a 44x44 plated view whatever size is asked, giving them a larger tap area;
    /// other icons use the given size.
    /// </summary>
    private static ThinIconView Icon(ThinIcon icon, double size = 24)
    {
        bool circle = icon is ThinIcon.ChevronRight or ThinIcon.ChevronDown;
        ThinIconView view = new() { Icon = icon, HasPlate = circle, WidthRequest = circle ? 44 : size, HeightRequest = circle ? 44 : size, VerticalOptions = LayoutOptions.Center };
        view.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#0B2854"), Colors.White);
        return view;
    }

    private static Label Section(string text) { Label label = DocumentUi.Text(text, 15, true, true); label.Margin = new(0, 12, 0, 0); return label; }
    private static BoxView Divider() { BoxView box = new() { HeightRequest = 1 }; box.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#CCDDEA"), Color.FromArgb("#354C5A")); return box; }

    private static void Tap(View view, Action action)
    {
        TapGestureRecognizer gesture = new();
        gesture.Tapped += (_, _) => action();
        view.GestureRecognizers.Add(gesture);
        ClickableHover.SetIsEnabled(view, true);
    }

    private static Grid Link(string text, Action action, View icon)
    {
        Grid grid = new() { ColumnDefinitions = { new(GridLength.Auto), new(44) }, ColumnSpacing = 8, Padding = new(0, 5), MinimumHeightRequest = 36 };
        Label label = DocumentUi.Text(text, 13);
        label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        grid.Add(label);
        grid.Add(icon, 1);
        Tap(grid, action);
        return grid;
    }

    /// <summary>
    /// Columns are icon, label, value and chevron, and the whole transparent border is the tap
    /// target; with pill the value is centred in a fixed 54-wide, 44-high rounded box.
    /// </summary>
    private static Border SettingRow(ThinIcon icon, string text, Label value, Action action, bool pill = false)
    {
        Grid grid = new()
        { ColumnDefinitions = { new(24), new(GridLength.Star), new(GridLength.Auto), new(44) }, ColumnSpacing = 8, Padding = new(14, 10), MinimumHeightRequest = 64 };
        grid.Add(Icon(icon));
        Label label = DocumentUi.Text(text, 13);
        label.VerticalOptions = LayoutOptions.Center;
        grid.Add(label, 1);
        value.MaxLines = 1;
        if (pill)
        {
            value.WidthRequest = 54;
            value.HorizontalTextAlignment = TextAlignment.Center;
            value.VerticalTextAlignment = TextAlignment.Center;
            value.HorizontalOptions = LayoutOptions.Fill;
            Border pillBorder = DocumentUi.Card(value, new(8, 0));
            pillBorder.HeightRequest = 44;
            pillBorder.VerticalOptions = LayoutOptions.Center;
            pillBorder.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EFF8FD"), Color.FromArgb("#172731"));
            grid.Add(pillBorder, 2);
        }
        else
        {
            value.MaximumWidthRequest = 132;
            grid.Add(value, 2);
        }
        grid.Add(Icon(ThinIcon.ChevronDown, 18), 3);
        Border border = new() { StrokeThickness = 0, Content = grid, BackgroundColor = Colors.Transparent };
        Tap(border, action);
        return border;
    }

    /// <summary>
    /// Uses the localized city from Cities, or else the last id segment with underscores as spaces,
    /// plus the current UTC offset, so daylight saving shows. "America/New_York" at −5:00 gives
    /// "New York · UTC−5", and −3:30 gives "UTC−3:30". Any lookup failure returns the raw id.
    /// </summary>
    private static string ZoneName(string id)
    {
        try { TimeSpan offset = TimeZoneInfo.FindSystemTimeZoneById(id).GetUtcOffset(DateTimeOffset.UtcNow); string city = Cities.GetValueOrDefault(id, id.Split('/').Last().Replace('_', ' ')); return $"{city} · UTC{(offset < TimeSpan.Zero ? "−" : "+")}{Math.Abs(offset.Hours)}{(offset.Minutes == 0 ? "" : $":{Math.Abs(offset.Minutes):00}")}"; }
        catch { return id; }
    }

    /// <summary>
    /// hh\:mm pads both parts, so 8:05 shows as "08:05".
    /// </summary>
    private void UpdateValues() { _timeValue.Text = _time.ToString(@"hh\:mm"); _zoneValue.Text = ZoneName(_zone); }

    private void Changed()
    {
        if (_loading) return;
        _status.Text = L.Get("S0426");
        _status.IsVisible = true;
    }

    /// <summary>
    /// Walks from the anchor up to _pane, adding each Y and removing a scroll parent's ScrollY, so
    /// y is the anchor's bottom edge in pane coordinates. If the popup would pass the pane bottom
    /// minus 8, it is moved above the anchor instead. For a 402x800 pane, an anchor of height 64
    /// ending at 700 and a height of 278, 978 exceeds 792, so y becomes 358. Width is 340, capped
    /// to the pane width minus 32, and x is max(16, 402−340−16) = 46, keeping the popup
    /// right-aligned.
    /// </summary>
    private void Popup(View anchor, View body, double height)
    {
        double y = anchor.Height;
        Element? item = anchor;
        while (item is VisualElement visual && !ReferenceEquals(item, _pane))
        { y += visual.Y; if (item.Parent is ScrollView scroll) y -= scroll.ScrollY; item = item.Parent; }
        double width = Math.Min(340, Math.Max(0, _pane.Width - 32));
        height = Math.Min(height, Math.Max(0, _pane.Height - 16));
        if (y + height > _pane.Height - 8) y -= anchor.Height + height;
        _popup.Content = body;
        AbsoluteLayout.SetLayoutBounds(_popup, new(Math.Max(16, _pane.Width - width - 16), Math.Clamp(y, 8, Math.Max(8, _pane.Height - height - 8)), width, height));
        _overlay.IsVisible = true;
    }

    /// <summary>
    /// hour and minute are local drafts changed by the lists; _time changes only when the confirm
    /// button is pressed.
    /// </summary>
    private void OpenTime()
    {
        if (_busy) return;
        int hour = _time.Hours, minute = _time.Minutes;
        // Builds a list of zero-padded strings from "00" to count−1. Preselection and scrolling
        // match the same padded string, and a chosen item is parsed back to an int before apply
        // runs.
        CollectionView Numbers(int count, int selected, Action<int> apply)
        {
            CollectionView view = new() { HeightRequest = 126, SelectionMode = SelectionMode.Single, ItemsSource = Enumerable.Range(0, count).Select(n => n.ToString("00")).ToArray() };
            view.ItemTemplate = new DataTemplate(() =>
            {
                Label label = DocumentUi.Text("", 14, true);
                label.HorizontalTextAlignment = TextAlignment.Center;
                label.VerticalOptions = LayoutOptions.Center;
                label.SetBinding(Label.TextProperty, ".");
                Grid row = new() { HeightRequest = 42 };
                row.Add(label);
                VisualStateManager.SetVisualStateGroups(row, [new() { Name = "CommonStates", States =
                {
                    new() { Name = "Normal", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent } } },
                    new() { Name = "Selected", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = ThemeService.SelectionBackground } } }
                } }]);
                return row;
            });
            CollectionView list = view;
            list.SelectedItem = selected.ToString("00");
            list.SelectionChanged += (_, args) => { if (args.CurrentSelection.FirstOrDefault() is string value && int.TryParse(value, out int n)) apply(n); };
            list.Loaded += (_, _) => list.ScrollTo(selected.ToString("00"), position: ScrollToPosition.Center, animate: false);
            return list;
        }
        // 24 hour values and 60 minute values, each starting at the current _time.
        CollectionView hours = Numbers(24, hour, value => hour = value), minutes = Numbers(60, minute, value => minute = value);
        Grid columns = new() { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) }, ColumnSpacing = 12 };
        VerticalStackLayout hourColumn = new() { Spacing = 6 };
        hourColumn.Add(DocumentUi.Text(L.Get("S1671"), 12, isMuted: true));
        hourColumn.Add(hours);
        VerticalStackLayout minuteColumn = new() { Spacing = 6 };
        minuteColumn.Add(DocumentUi.Text(L.Get("S0645"), 12, isMuted: true));
        minuteColumn.Add(minutes);
        columns.Add(hourColumn);
        columns.Add(minuteColumn, 1);
        VerticalStackLayout body = new() { Spacing = 12, Padding = 10 };
        body.Add(DocumentUi.Text(L.Get("S0255"), 14, true));
        body.Add(columns);
        // Commits the drafts, refreshes the labels, marks the page unsaved and closes the popup.
        body.Add(DocumentUi.Button(L.Get("S0336"), () => { _time = new(hour, minute, 0); UpdateValues(); Changed(); _overlay.IsVisible = false; }, true));
        // 278 is the wanted height; Popup lowers it when the pane is too short.
        Popup(_timeRow, body, 278);
    }

    private void OpenZones()
    {
        if (_busy) return;
        // System zones are turned into IANA ids where a conversion exists, then the Cities ids and
        // the current _zone are added so the current choice always appears. After removing
        // duplicates, Cities entries sort first and the rest follow by display name.
        string[] zones = TimeZoneInfo.GetSystemTimeZones().Select(zone => TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out string? ianaId) ? ianaId : zone.Id)
            .Concat(Cities.Keys).Append(_zone).Distinct().OrderBy(zone => Cities.ContainsKey(zone) ? 0 : 1).ThenBy(ZoneName).ToArray();
        VerticalStackLayout options = new() { Spacing = 2 };
        foreach (string id in zones)
        {
            Grid grid = new() { ColumnDefinitions = { new(GridLength.Star), new(20) }, Padding = new(10, 10), MinimumHeightRequest = 44 };
            grid.Add(DocumentUi.Text(ZoneName(id), 13));
            // Only the zone equal to the current _zone gets the check mark.
            if (id == _zone) grid.Add(Icon(ThinIcon.Check, 18), 1);
            // Each row's lambda captures its own id, so a tap selects that zone and closes the
            // popup.
            Tap(grid, () => { _zone = id; UpdateValues(); Changed(); _overlay.IsVisible = false; });
            options.Add(grid);
        }
        Popup(_zoneRow, new ScrollView { Content = options }, 320);
    }

    /// <summary>
    /// An async void override; errors from loading are caught inside Run, and the settings reload
    /// every time the page appears.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Run(LoadAsync);
    }

    /// <summary>
    /// Swaps the icon for a spinner while fetching. The result text is picked in order: disabled,
    /// not connected, reported error, then success. Any exception shows a generic failure text, and
    /// finally restores the icon and label in every case.
    /// </summary>
    private async Task CheckConnectionAsync()
    {
        _checkLabel.Text = L.Get("S1308");
        _checkIcon.IsVisible = false;
        _checkProgress.IsVisible = true;
        _checkProgress.IsRunning = true;
        _checkResult.IsVisible = false;
        try
        {
            TelegramNotificationService.State state = await TelegramNotificationService.GetAsync();
            _botStatus.Text = state.Connected ? L.Get("S0154") : L.Get("S0152");
            _checkResult.Text = !state.Enabled ? L.Get("S0520") : !state.Connected ? L.Get("S0153") : state.Error is not null ? L.Get("S0427") : L.Get("S0155");
        }
        catch { _checkResult.Text = L.Get("S0794"); }
        finally
        {
            _checkProgress.IsRunning = false;
            _checkProgress.IsVisible = false;
            _checkIcon.IsVisible = true;
            _checkLabel.Text = L.Get("S1278");
            _checkResult.IsVisible = true;
        }
    }

    /// <summary>
    /// Calls made while _busy are dropped, not queued. Exceptions from the action show only as a
    /// status message, and Save stays disabled until _state has loaded.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        _content.IsEnabled = false;
        _overlay.IsVisible = false;
        try { await action(); }
        catch { _status.Text = L.Get("S0730"); _status.IsVisible = true; }
        finally
        {
            _busy = false;
            _content.IsEnabled = true;
            _save.IsEnabled = _state is not null;
        }
    }

    /// <summary>
    /// The state is fetched before _loading is set, then the switch, visibility, time and zone are
    /// assigned under _loading so no unsaved marker appears. The status line is overwritten with
    /// the state's error text or the service's LastError and hidden when that is empty.
    /// </summary>
    private async Task LoadAsync()
    {
        _state = await TelegramNotificationService.GetAsync();
        _loading = true;
        _enabled.IsToggled = _state.Enabled;
        _options.IsVisible = _state.Enabled;
        // Parses the stored time string, for example "08:00", into _time.
        _time = TimeSpan.Parse(_state.Time);
        // A state with an empty Revision uses the device's local zone instead of its stored Zone.
        _zone = _state.Revision.Length == 0 ? TelegramNotificationService.LocalZone : _state.Zone;
        UpdateValues();
        _loading = false;
        _botStatus.Text = _state.Connected ? L.Get("S0154") : L.Get("S0152");
        _connect.Text = _state.Connected ? L.Get("S1089") : L.Get("S1171");
        _status.Text = _state.Error != null ? L.Get("S1297") : TelegramNotificationService.LastError;
        _status.IsVisible = _status.Text.Length > 0;
    }

    /// <summary>
    /// Already enabled: asks for the foreign-transfer confirmation first. Not enabled: saves first,
    /// and SaveAsync asks for confirmation if the switch is on. The link opens only if the state
    /// after this is enabled; _state is checked with ?. because SaveAsync replaces it.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_state is null) return;
        if (_state.Enabled && !await ConfirmForeignTransferAsync()) return;
        if (!_state.Enabled && !await SaveAsync()) return;
        if (_state?.Enabled is true)
            await Launcher.Default.OpenAsync(await TelegramNotificationService.LinkAsync());
    }

    /// <summary>
    /// Turning on needs the foreign-transfer confirmation. If it is declined, the switch and
    /// options are reset under _loading so Changed does not fire. Turning off needs a second alert,
    /// and declining it leaves the switch off without saving. On success LoadAsync fetches the
    /// state again, replacing the object SaveAsync returned.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_state is null) return false;
        if (_enabled.IsToggled && !_state.Enabled && !await ConfirmForeignTransferAsync())
        {
            _loading = true;
            _enabled.IsToggled = false;
            _options.IsVisible = false;
            _loading = false;
            return false;
        }
        if (!_enabled.IsToggled && _state.Enabled
            && !await AppDialogs.AlertAsync(this, L.Get("S0965"), L.Get("S1266"), L.Get("S0964"), L.Get("S0994")))
            return false;
        _state = await TelegramNotificationService.SaveAsync(_state, _enabled.IsToggled, _time, _zone);
        await LoadAsync();
        return true;
    }

    /// <summary>
    /// The one confirmation shared by SaveAsync and ConnectAsync before notifications are turned
    /// on.
    /// </summary>
    private Task<bool> ConfirmForeignTransferAsync() => AppDialogs.AlertAsync(this, L.Get("ForeignServiceTitle"), L.Get("S1385"), L.Get("ForeignServiceEnable"), L.Get("S0994"));

    /// <summary>
    /// Ids listed here sort first in the zone picker and show their localized names in ZoneName.
    /// </summary>
    private static readonly Dictionary<string, string> Cities = new()
    {
        ["Europe/Kaliningrad"] = L.Get("S0572"), ["Europe/Moscow"] = L.Get("S0656"), ["Europe/Samara"] = L.Get("S1358"),
        ["Asia/Yekaterinburg"] = L.Get("S0425"), ["Asia/Omsk"] = L.Get("S0942"), ["Asia/Novosibirsk"] = L.Get("S0889"),
        ["Asia/Krasnoyarsk"] = L.Get("S0614"), ["Asia/Irkutsk"] = L.Get("S0523"), ["Asia/Yakutsk"] = L.Get("S1698"),
        ["Asia/Vladivostok"] = L.Get("S0223"), ["Asia/Magadan"] = L.Get("S0636"), ["Asia/Kamchatka"] = L.Get("S0573")
    };
}
