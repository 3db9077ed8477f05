/*
 * Each test drives the app through AppHost.Run with a command script on a fresh data folder, then
 * checks the page dumps it printed. Shows splits the output into one dump per "show" command, in
 * order, so shows[i] is the i-th "show" in the script. NewEntry builds the command run that opens
 * the editor, fills it and saves, and it is spread into the larger scripts. Id adds a short random
 * suffix so the titles a test looks for are its own.
 */
using System.Globalization;

namespace VelriLia.Tests;

/// <summary>The calendar jobs C1–C5 through the host, on the app's own SQLite store.</summary>
public class CalendarTests
{
    /// <summary>
    /// Expected month names and dates are formatted in this culture, so they match the app's
    /// Russian labels whatever the machine's own culture is.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and the range keeps the first six, e.g.
    /// "3f9a0c".
    /// </summary>
    internal static string Id() => Guid.NewGuid().ToString("N")[..6];

    /// <summary>Opens the calendar and saves one entry from the editor; kind "mark" uses the mark button.</summary>
    internal static string[] NewEntry(string title, string date, string kind = "+", string? time = null, string? group = null) =>
    [
        kind == "mark" ? "click CalendarAddMarkButton" : "click +",
        $"type CalendarEntryTitleEntry {title}", $"type CalendarEntryDatePicker {date}",
        .. time is null ? Array.Empty<string>() : [$"type CalendarEntryTimePicker {time}"],
        .. group is null ? Array.Empty<string>() : ["click CalendarGroupAnchor", $"click \"{group}\""],
        "click CalendarSaveButton", "wait 1",
    ];

    /// <summary>
    /// Text before the first "window: " is not a dump, so Skip(1) drops it: "log window: A window:
    /// B" gives ["A ", "B"].
    /// </summary>
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    [Fact]
    public void C1_MonthPickerDayAgendaAndToday()
    {
        var data = AppHost.NewDataFolder();
        var title = "Browse " + Id();
        // The four "show" commands give shows[0] (month picker), shows[1] (March 31 selected),
        // shows[2] (after switching to April) and shows[3] (after the today control).
        var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 1", .. NewEntry(title, "2027-03-31"),
            "click CalendarMonthTitleLabel", "wait 1", "show", "click март", "wait 1", "click 31", "wait 1", "show",
            "click CalendarMonthTitleLabel", "click апрель", "wait 1", "show", "click CalendarTodayControl", "wait 1", "show"]);
        var shows = Shows(output);
        // Twelve months of 2027; March has its one entry as a badge.
        Assert.Contains("#CalendarMonthPickerYearLabel \"2027\"", shows[0]);
        // Removing "\r" lets the two-line pattern match whatever line ending the dump uses. The
        // badge "1" must be the line straight after the March label.
        Assert.Contains("Label \"март\"\n          Label \"1\"", shows[0].Replace("\r", ""));
        // MonthNames has 13 entries and the last is empty, so Take(12) drops it before counting
        // which names appear quoted in the picker.
        Assert.Equal(12, Ru.DateTimeFormat.MonthNames.Take(12).Count(m => shows[0].Contains($"\"{m}\"")));
        Assert.Contains("#CalendarMonthTitleLabel \"Март 2027\"", shows[1]);
        Assert.Contains("#CalendarSelectedDateLabel \"31 марта\"", shows[1]);
        Assert.Contains(title, shows[1]);
        // The selected day 31 is clamped to April's 30.
        Assert.Contains("#CalendarSelectedDateLabel \"30 апреля\"", shows[2]);
        var today = DateTime.Today;
        // "MMMM yyyy" gives a lowercase month such as "март 2027", and the title label starts with
        // a capital ("Март 2027"), so the first character is upper-cased.
        Assert.Contains($"#CalendarMonthTitleLabel \"{char.ToUpper(today.ToString("MMMM yyyy", Ru)[0])}{today.ToString("MMMM yyyy", Ru)[1..]}\"", shows[3]);
        // With a day before "MMMM", the month is formatted in its genitive form, e.g. "31 марта",
        // as the selected-date label shows it.
        Assert.Contains($"#CalendarSelectedDateLabel \"{today.ToString("d MMMM", Ru)}\"", shows[3]);
        Assert.Contains("CalendarDateFillView [selected", shows[3]);
        // An empty error log means the app logged no error during the whole run.
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    [Fact]
    public void C2_RepeatingEntryWithTimeAndColour()
    {
        var data = AppHost.NewDataFolder();
        var title = "Dentist " + Id();
        // This overload takes the commands as separate params. The first save comes before any
        // field is filled, giving shows[0]. A repeat count of 0 gives shows[1]. Count 5 with a
        // colour closes the editor (shows[2]), and day 2's agenda is shows[3].
        var output = AppHost.Run(data, "wait 2", "click S0564", "wait 1", "click +", "click CalendarSaveButton", "show",
            $"type CalendarEntryTitleEntry {title}", "type CalendarEntryDatePicker 2027-03-02", "type CalendarEntryTimePicker 14:30",
            "pick CalendarRecurrencePicker S1330", "type CalendarRepeatCountEntry 0", "type CalendarIntervalEntry 2",
            "click CalendarSaveButton", "show", "type CalendarRepeatCountEntry 5", "pick CalendarColorPicker S0499",
            "click CalendarSaveButton", "wait 1", "show", "click 2", "wait 1", "show");
        var shows = Shows(output);
        Assert.Contains("#CalendarEntryEditorStatus \"S0194\"", shows[0]);
        Assert.Contains("#CalendarEntryEditorStatus \"S0598\"", shows[1]);
        // The editor closed, the grid is on March 2027 with five green days (2, 4, 6, 8, 10).
        Assert.DoesNotContain("#CalendarEntryEditorPanel", shows[2]);
        Assert.Contains("\"Март 2027\"", shows[2]);
        // Split yields one piece more than there are matches, so five coloured cells give six
        // pieces and a count of 5.
        Assert.Equal(5, shows[2].Split("colors #2E9B61").Length - 1);
        // On the agenda row the time label must come directly before the title label.
        Assert.Contains($"Label \"14:30\"\n            Label \"{title}\"", shows[3].Replace("\r", ""));
    }

    [Fact]
    public void C3_EditThenDeleteEntry()
    {
        var data = AppHost.NewDataFolder();
        var title = "Edit " + Id();
        // Clicking the title in day 3's agenda opens the editor (shows[0]). After the title is
        // changed and saved, shows[1] shows the list. The next two clicks give shows[2] and
        // shows[3].
        var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 1", .. NewEntry(title, "2027-03-03"), "click 3", "wait 1",
            $"click \"{title}\"", "show", $"type CalendarEntryTitleEntry {title} new", "click S1497", "wait 1", "show",
            "click S1587", "show", "click S1572", "wait 1", "show"]);
        var shows = Shows(output);
        Assert.Contains("#CalendarEntryEditorTitle \"S0507\"", shows[0]);
        Assert.Contains($"#CalendarEntryTitleEntry \"{title}\"", shows[0]);
        Assert.Contains($"Label \"{title} new\"", shows[1]);
        // The selected day cell still carrying colours means the edited entry is still on that
        // day.
        Assert.Contains("CalendarDateFillView [selected, colors", shows[1]);
        Assert.Contains("Label \"S1587\"", shows[2]);
        Assert.DoesNotContain(title, shows[3]);
        Assert.Contains("#CalendarEntryCountLabel \"0 S1735\"", shows[3]);
        // After the only entry is deleted, no cell in the grid keeps a colour.
        Assert.DoesNotContain("colors #", shows[3]);
    }

    [Fact]
    public void C4_CompleteOneOccurrenceThenOfferReopen()
    {
        var data = AppHost.NewDataFolder();
        var title = "Daily " + Id();
        // A daily entry from March 4 with repeat count 2 and interval 1 has occurrences on the 4th
        // and 5th. The 4th is completed (shows[0]). The 5th is then checked (shows[1]), and the
        // 4th's check is tapped again (shows[2]).
        var output = AppHost.Run(data, "wait 2", "click S0564", "wait 1", "click +", $"type CalendarEntryTitleEntry {title}",
            "type CalendarEntryDatePicker 2027-03-04", "pick CalendarRecurrencePicker S1330", "type CalendarRepeatCountEntry 2",
            "type CalendarIntervalEntry 1", "click CalendarSaveButton", "wait 1", "click 4", "wait 1",
            "click S0329", "click S0327", "wait 1", "show", "click 5", "wait 1", "show", "click 4", "wait 1", "click S0329", "show");
        var shows = Shows(output);
        Assert.Contains("ThinIconView \"S0329\" [icon Check plate, tap]", shows[0]);
        // The plain icon without "plate" shows that completing the 4th left the 5th open.
        Assert.Contains("ThinIconView \"S0329\" [icon Check, tap]", shows[1]);
        Assert.Contains("Label \"S0213\"", shows[2]);
        Assert.Contains("Button \"S0212\"", shows[2]);
    }

    [Fact]
    public void C5_GroupsListFilterDuplicateAndDelete()
    {
        var data = AppHost.NewDataFolder();
        var id = Id();
        var group = "Work " + id;
        // The groups view covers the current year from today on.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // shows[0] comes from creating a group with an empty name. shows[1] comes from retyping
        // the group's name in upper case, so the duplicate check ignores case. "Other" is saved
        // after the dialog is cancelled, and is expected to be outside the group. shows[2] is the
        // group's view, shows[3] applies the tasks filter, and shows[4] follows the group's
        // deletion from the editor.
        var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 1", "click +", "click CalendarNewGroupButton",
            "click CalendarGroupCreateButton", "show", $"type CalendarGroupNameEntry {group}", "click CalendarGroupCreateButton", "wait 1",
            $"type CalendarEntryTitleEntry Task {id}", $"type CalendarEntryDatePicker {today}", "click CalendarSaveButton", "wait 1",
            .. NewEntry("Mark " + id, today, "mark", group: group),
            "click +", "click CalendarNewGroupButton", $"type CalendarGroupNameEntry {group.ToUpperInvariant()}", "click CalendarGroupCreateButton", "show",
            "click CalendarGroupCancelButton", $"type CalendarEntryTitleEntry Other {id}", $"type CalendarEntryDatePicker {today}",
            "click CalendarSaveButton", "wait 1", "click CalendarGroupsTab", "wait 1", $"click \"{group}\"", "wait 1", "show",
            "click CalendarFilterTasks", "wait 1", "show", "click CalendarFilterAll", "click +", "click CalendarGroupAnchor", "click S1572", "click S1572", "wait 1",
            $"type CalendarEntryTitleEntry Last {id}", "click CalendarSaveButton", "wait 1", "click CalendarGroupsTab", "wait 1", "show"]);
        // "\r" is stripped once for all dumps, so the multi-line asserts below work with either
        // line ending.
        var shows = Shows(output).Select(s => s.Replace("\r", "")).ToArray();
        Assert.Contains("#CalendarGroupDialogError \"S0670\"", shows[0]);
        Assert.Contains("#CalendarGroupDialogError \"S0342\"", shows[1]);
        // The group row with its count of two stands above the ungrouped row.
        Assert.Contains($"Label \"{group}\"\n                Label \"2\"", shows[2]);
        // Comparing the two positions in the dump checks the order of the rows, not just that both
        // are there.
        Assert.True(shows[2].IndexOf(group) < shows[2].IndexOf("Label \"S0143\""));
        // The label joins a key and today's date in genitive form with no space between them.
        Assert.Contains("Label \"S1375" + DateTime.Today.ToString("d MMMM", Ru) + "\"", shows[2]);
        Assert.DoesNotContain($"Other {id}", shows[2]);
        Assert.Contains($"Task {id}", shows[2]);
        Assert.Contains($"Mark {id}", shows[2]);
        Assert.Contains($"Task {id}", shows[3]);
        Assert.DoesNotContain($"Mark {id}", shows[3]);
        // After the group is deleted its entries are listed under "no group".
        Assert.DoesNotContain(group, shows[4]);
        Assert.Contains($"Task {id}", shows[4]);
        Assert.Contains($"Mark {id}", shows[4]);
    }
}
