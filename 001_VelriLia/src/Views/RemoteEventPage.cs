/*
 * Builds a form that creates or edits one event in a remote calendar and sends it through
 * CalendarAccounts.Client. The constructor takes the initial start and end from the item or the
 * chosen day and lays out title, location, description, an all-day switch and date and time
 * pickers. It then adds save and delete buttons according to permissions. Save rebuilds both times
 * from the pickers. Both actions run inside Run and close the pane only while the current callback
 * returns true.
 */
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class RemoteEventPage : CalendarConnectionPage
{
    /// <summary>
    /// Created once per page instance and passed to every SaveAsync call from this page, so
    /// repeated saves share one value.
    /// </summary>
    private readonly string _creationId;

    /// <summary>
    /// A null item creates an event on the given day (one hour from 9:00); an item opens its
    /// fields. Save and delete appear only where the calendar and the event allow them.
    /// </summary>
    public RemoteEventPage(CalendarAccount account, RemoteCalendar calendar, DateTime day, RemoteCalendarEvent? item)
        : base(item is { Title.Length: > 0 } ? item.Title : calendar.Name)
    {
        _creationId = Guid.NewGuid().ToString("N");
        // For a new event the time of day is dropped before adding nine hours, so a day given at
        // 14:30 still yields 9:00 on that date.
        var start = item?.Start ?? day.Date.AddHours(9);
        // An all-day event ends at midnight after its last day, so the picker shows the day before.
        var end = item is null ? start.AddHours(1) : item.AllDay ? item.End.AddDays(-1) : item.End;
        var title = Field(L.Get("S1757"), item?.Title ?? "");
        var location = Field(L.Get("S1760"), item?.Location ?? "");
        var description = new Editor { Placeholder = L.Get("S1766"), Text = item?.Description ?? "", AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 80, BackgroundColor = Colors.Transparent, PlaceholderColor = ThemeService.Muted };
        description.SetAppThemeColor(Editor.TextColorProperty, Colors.Black, Colors.White);
        var allDay = new Switch { IsToggled = item?.AllDay ?? false, OnColor = ThemeService.Accent, HorizontalOptions = LayoutOptions.End };
        SemanticProperties.SetDescription(allDay, L.Get("S0215"));
        // Each picker holds only a date or only a time. Save recombines them instead of reading
        // the original DateTime values.
        DatePicker startDate = new() { Date = start.Date }, endDate = new() { Date = end.Date };
        TimePicker startTime = new() { Time = start.TimeOfDay }, endTime = new() { Time = end.TimeOfDay };
        Body.Add(DocumentUi.Card(title, new Thickness(10, 0)));
        Body.Add(DocumentUi.Card(location, new Thickness(10, 0)));
        Body.Add(DocumentUi.Card(description, new Thickness(10, 4)));
        var allDayRow = new Grid { ColumnDefinitions = [new(GridLength.Star), new(GridLength.Auto)], Padding = new Thickness(12, 4) };
        allDayRow.Add(DocumentUi.Text(L.Get("S0215"), 14));
        allDayRow.Add(allDay, 1, 0);
        Body.Add(DocumentUi.Card(allDayRow));
        Day(L.Get("S1767"), startDate, startTime);
        Day(L.Get("S1776"), endDate, endTime);
        // The handler covers later toggles, and the direct call sets the initial state. Without
        // that call, an all-day event would open with visible time pickers.
        allDay.Toggled += (_, _) => ToggleTimes(allDay, startTime, endTime);
        ToggleTimes(allDay, startTime, endTime);
        var actions = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 10) };
        // item?.CanEdit != false is true for a null item, so a new event needs only a writable
        // calendar.
        if (calendar.CanWrite && item?.CanEdit != false)
            actions.Add(DocumentUi.Button(L.Get("S1491"), () => Save(item, calendar, account, startDate, start, endDate, end,
                title, description, location, startTime, endTime, allDay), true));
        // Delete is offered only for an existing, editable item.
        if (item is { CanEdit: true } && calendar.CanDelete)
            actions.Add(DocumentUi.Button(L.Get("S1572"), () => Remove(item, calendar, account)));
        Footer.Content = actions;
    }
    /// <summary>
    /// Adds a label, then a card whose two equal star columns hold the date picker on the left and
    /// the time picker on the right.
    /// </summary>
    private void Day(string label, Microsoft.Maui.Controls.DatePicker d,
        Microsoft.Maui.Controls.TimePicker t)
    {
        Body.Add(DocumentUi.Text(label, 13, false, true));
        var g = new Grid
        {
            ColumnDefinitions = new()
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        g.Add(d);
        g.Add(t, 1, 0);
        Body.Add(DocumentUi.Card(g, new Thickness(8)));
    }

    /// <summary>
    /// Time pickers are hidden while the switch is on and shown while it is off.
    /// </summary>
    private static void ToggleTimes(Switch allDay,
        TimePicker startTime, TimePicker endTime) =>
        startTime.IsVisible = endTime.IsVisible = !allDay.IsToggled;

    private Task Remove(
        RemoteCalendarEvent item,
        RemoteCalendar calendar,
        CalendarAccount account) => Run(async (token, current) =>
    {
        // The check on current comes after the awaited dialog, so no delete is sent if the
        // callback reports false once the user answers.
        if (!await AppDialogs.AlertAsync(DialogOwner, L.Get("S1604"),
            L.Get("S1459"), L.Get("S1572"), L.Get("S0994")) || !current())
            return;
        await CalendarAccounts.Client.DeleteAsync(account, calendar, item, token);
        if (current())
            await ClosePane();
    }, true);

    private Task Save(
        RemoteCalendarEvent? item,
        RemoteCalendar calendar,
        CalendarAccount account,
        DatePicker startDate, DateTime start,
        DatePicker endDate, DateTime end,
        Entry title, Editor description, Entry location,
        TimePicker startTime, TimePicker endTime,
        Switch allDay) => Run(async (token, current) =>
        {
            // Null picker values fall back to the dates the page opened with.
            var startDay = startDate.Date ?? start.Date;
            var endDay = endDate.Date ?? end.Date;
            // An all-day start is midnight of the picked day, and the time picker is ignored.
            var startAt = allDay.IsToggled ? startDay.Date :
                startDay.Date.Add(startTime.Time ?? TimeSpan.Zero);
            // This undoes the constructor's one-day shift: an end picker on the 5th gives midnight
            // at the start of the 6th. A timed end keeps the picked time, or midnight if it is
            // null.
            var endAt = allDay.IsToggled ? endDay.Date.AddDays(1) :
                endDay.Date.Add(endTime.Time ?? TimeSpan.Zero);
            var value = new CalendarEventDraft(
                title.Text ?? "", description.Text ?? "",
                location.Text ?? "", startAt, endAt, allDay.IsToggled);
            // The original item, null for a new event, is passed with the page's creation id.
            await CalendarAccounts.Client.SaveAsync(account, calendar,
                value, item, token, _creationId);
            if (current())
                await ClosePane();
        }, true);
}
