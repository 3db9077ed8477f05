/*
 * Shows one calendar account: its calendars are discovered into a picker, and the chosen
 * calendar's events for the month holding the picked date are listed, grouped by day. Reload runs
 * on activation and on refresh, fetching calendars again and keeping the earlier choice before
 * loading events, while picker and date changes only reload events. The _loading flag mutes those
 * change handlers while Reload refills the picker, so one reload loads events once. Tapping an
 * event card or the add button opens a child event page.
 */
namespace VelriLia.Views;

public sealed class RemoteCalendarPage : CalendarConnectionPage
{
    readonly Models.CalendarAccount _account;
    readonly Picker _calendars;
    readonly DatePicker _date;
    readonly VerticalStackLayout _events;
    readonly Button _add;
    /// <summary>
    /// True only while Reload swaps ItemsSource and SelectedItem; Reload then calls Load itself.
    /// </summary>
    bool _loading;

    /// <summary>
    /// One connected account: its calendars in a picker, a month chosen by date with previous,
    /// next and refresh, the month's events, and adding an event where the calendar allows it.
    /// </summary>
    public RemoteCalendarPage(Models.CalendarAccount account) : base(account.Label)
    {
        _account = account;
        _calendars = new Picker { Title = Services.L.Get("S0562"), ItemDisplayBinding = new Binding(nameof(Models.RemoteCalendar.Name)) };
        _calendars.SelectedIndexChanged += OnCalendarChanged;
        _date = new DatePicker { Date = DateTime.Today, Format = "MMMM yyyy", VerticalOptions = LayoutOptions.Center };
        _date.DateSelected += OnDateChanged;
        _events = new VerticalStackLayout { Spacing = 10 };
        _add = DocumentUi.Button(Services.L.Get("S0387"), AddEvent, true);
        _add.IsVisible = false;
        var month = new Grid { ColumnDefinitions = [new(40), new(GridLength.Star), new(40), new(40)], ColumnSpacing = 4 };
        month.Add(DocumentUi.IconButton(ThinIcon.ChevronLeft, Services.L.Get("S1257"), PreviousMonth));
        month.Add(_date, 1, 0);
        month.Add(DocumentUi.IconButton(ThinIcon.ChevronRight, Services.L.Get("S1426"), NextMonth), 2, 0);
        month.Add(DocumentUi.IconButton(ThinIcon.Refresh, Services.L.Get("S1402"), Refresh), 3, 0);
        Body.Add(DocumentUi.Card(_calendars, new Thickness(10, 0)));
        Body.Add(month);
        Body.Add(_events);
        Footer.Content = new ContentView { Padding = new Thickness(16, 10), Content = _add };
    }
    protected override void OnActivated() => Reload();
    Task Reload() => Run(async (token, current) =>
    {
        var calendars = await Services.CalendarAccounts.Client.DiscoverAsync(_account, token);
        if (!current())
            return;
        _loading = true;
        // Re-selects the calendar with the same Url after rediscovery, otherwise the first one; an
        // empty list leaves no selection, and Load shows the no-calendar text.
        var previous = (_calendars.SelectedItem as Models.RemoteCalendar)?.Url;
        _calendars.ItemsSource = calendars;
        _calendars.SelectedItem = calendars.FirstOrDefault(c => c.Url == previous) ?? calendars.FirstOrDefault();
        _loading = false;
        await Load(token, current);
    }, false);
    Task LoadEvents() => Run(Load, false);

    async Task Load(System.Threading.CancellationToken token, Func<bool> current)
    {
        // Cleared before the awaited fetch so the previous calendar's or month's events and add
        // button do not linger.
        _events.Clear();
        _add.IsVisible = false;
        if (_calendars.SelectedItem is not Models.RemoteCalendar calendar)
        {
            _events.Add(DocumentUi.Text(Services.L.Get("S0563"), 14, false, false));
            return;
        }
        var date = _date.Date ?? DateTime.Today;
        // Requests from the first of the month to the first of the next, e.g. 17 March gives 1
        // March to 1 April.
        var month = new DateTime(date.Year, date.Month, 1);
        var events = await Services.CalendarAccounts.Client.EventsAsync(_account, calendar, month, month.AddMonths(1), token);
        if (!current())
            return;
        // Adding is offered only for writable calendars.
        _add.IsVisible = calendar.CanWrite;
        _events.Add(DocumentUi.Text(Services.L.Get("S0257") + TimeZoneInfo.Local.DisplayName, 12, false, true));
        if (!calendar.CanWrite)
            _events.Add(DocumentUi.Text(Services.L.Get("S0568"), 12, false, true));
        if (events.Count == 0)
            _events.Add(DocumentUi.Text(Services.L.Get("S0177"), 14, false, true));
        // GroupBy keeps the order in which each day first appears, so headings follow the order
        // the client returns events.
        foreach (var day in events.GroupBy(e => e.Start.Date))
        {
            _events.Add(DocumentUi.Text(day.Key.ToString("d MMMM, dddd"), 16, true, false));
            foreach (var item in day)
            {
                var body = new VerticalStackLayout { Spacing = 4 };
                body.Add(DocumentUi.Text(item.Title, 15, true, false));
                // Timed events show start time and end day and time, e.g. "09:30 — 14.03 11:00",
                // since an event can end on another day.
                body.Add(DocumentUi.Text(item.AllDay ? Services.L.Get("S0215") : $"{item.Start:HH:mm} — {item.End:dd.MM HH:mm}", 12, false, true));
                if (item.Location.Length > 0)
                    body.Add(DocumentUi.Text(item.Location, 12, false, true));
                var row = new Grid { ColumnDefinitions = [new ColumnDefinition(3), new ColumnDefinition(GridLength.Star)], ColumnSpacing = 12 };
                // A narrow strip in the calendar's color marks each card.
                row.Add(new BoxView { Color = Color.FromArgb(calendar.Color) });
                row.Add(body, column: 1);
                var card = DocumentUi.Card(row, 12);
                var tap = new TapGestureRecognizer();
                // Opens the event with its own start date and the event itself to edit.
                tap.Tapped += async (_, _) => await OpenChild(new RemoteEventPage(_account, calendar, item.Start, item));
                card.GestureRecognizers.Add(tap);
                _events.Add(card);
            }
        }
    }
    /// <summary>
    /// Moving the date reaches OnDateChanged, which reloads events; AddMonths clamps the day, so 31
    /// January becomes the end of February.
    /// </summary>
    void PreviousMonth() { _date.Date = (_date.Date ?? DateTime.Today).AddMonths(-1); }
    void NextMonth() { _date.Date = (_date.Date ?? DateTime.Today).AddMonths(1); }
    Task Refresh() => Reload();
    async Task AddEvent()
    {
        if (_calendars.SelectedItem is Models.RemoteCalendar calendar)
            await OpenChild(new RemoteEventPage(_account, calendar, _date.Date ?? DateTime.Today, null));
    }
    void OnCalendarChanged(object? sender, EventArgs e)
    {
        if (!_loading)
            LoadEvents();
    }
    void OnDateChanged(object? sender, DateChangedEventArgs e)
    {
        if (!_loading)
            LoadEvents();
    }
}
