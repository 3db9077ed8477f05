using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>
/// Page for creating, editing or deleting one event in a connected online calendar; edits run
/// through Run so a stale page does not close itself.
/// </summary>
public sealed class RemoteEventPage : CalendarConnectionPage
{
    private readonly string _creationId;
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
        // Time picker goes in the second column of the same row, so the date and the time each
        // take half the width.
        g.Add(t, 1, 0);
        Body.Add(DocumentUi.Card(g, new Thickness(8)));
    }

    private static void ToggleTimes(Switch allDay,
        TimePicker startTime, TimePicker endTime) =>
        startTime.IsVisible = endTime.IsVisible = !allDay.IsToggled;

    private Task Remove(
        RemoteCalendarEvent item,
        RemoteCalendar calendar,
        CalendarAccount account) => Run(async (token, current) =>
    {
        // Deletion waits for the user's confirmation, and is also dropped if the page is no longer
        // current once the dialog closes.
        if (!await AppDialogs.AlertAsync(DialogOwner, L.Get("S1604"),
            L.Get("S1459"), L.Get("S1572"), L.Get("S0994")) || !current())
            return;
        await CalendarAccounts.Client.DeleteAsync(account, calendar, item, token);
        // The pane closes only if the page is still current after the delete finishes.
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
            // An empty picker falls back to the day of the original start or end value.
            var startDay = startDate.Date ?? start.Date;
            var endDay = endDate.Date ?? end.Date;
            var startAt = allDay.IsToggled ? startDay.Date :
                startDay.Date.Add(startTime.Time ?? TimeSpan.Zero);
            // All-day events end at midnight after the last day, so a one-day event on the 5th
            // runs from the 5th 00:00 to the 6th 00:00.
            var endAt = allDay.IsToggled ? endDay.Date.AddDays(1) :
                endDay.Date.Add(endTime.Time ?? TimeSpan.Zero);
            // Empty text fields are sent as empty strings, never as null.
            var value = new CalendarEventDraft(
                title.Text ?? "", description.Text ?? "",
                location.Text ?? "", startAt, endAt, allDay.IsToggled);
            // _creationId goes with every save, so repeated saves from this page carry the same
            // id.
            await CalendarAccounts.Client.SaveAsync(account, calendar,
                value, item, token, _creationId);
            if (current())
                await ClosePane();
        }, true);
}
