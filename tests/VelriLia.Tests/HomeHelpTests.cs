/*
 * Covers the home dashboard, widgets, bottom navigation and help by running the app host on a
 * fresh data folder with scripted commands and asserting on the window snapshots it prints.
 * NewTask expands into the commands that save a calendar entry, and Shows splits the output into
 * one snapshot per "show". Some tests run the host twice on one data folder, so the second run
 * starts from what the first saved, as after a restart. H1 also reads the app's SQLite cache and
 * H4 the cloud outbox log. WidgetListIsNormalized calls HomeWidgetSettings.Normalize with no app
 * run at all.
 */
using System.Text.RegularExpressions;
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>H1–H4: home dashboard, widgets, bottom navigation, help and support.</summary>
public class HomeHelpTests
{
    /// <summary>
    /// Opens S0564, adds an entry with the given title and saves it, then waits a second. The
    /// returned array is spread into a larger command list.
    /// </summary>
    static string[] NewTask(string title) => ["click S0564", "click +", "type CalendarEntryTitleEntry " + title, "click CalendarSaveButton", "wait 1"];
    static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    [Fact]
    public void H1_HomeShowsWidgetsOpensMailAndCompletesATask()
    {
        var data = AppHost.NewDataFolder();
        var subject = MailServer.Unique("H1");
        MailServer.Send(subject);
        // One run creates the task, adds bob and shows home; the second run on the same folder
        // begins from that saved state.
        var home = Shows(AppHost.Run(data, [.. NewTask("Pay rent"), .. MailServer.AddBob, "click S0333", "wait 1", "show"]))[0];
        // The account row counts the unread mail the app cached for bob, the delivered message among it.
        using (var cache = new SQLite.SQLiteConnection(Path.Combine(data, "User Name", "app.velrilia.client", "Data", "velrilia.db3")))
        {
            // Exactly one unread cached message must carry the delivered subject. The second query
            // counts bob's unread messages outside the spam folder, which is the figure the home
            // row must show next to his address.
            Assert.Equal(1, cache.ExecuteScalar<int>("SELECT COUNT(*) FROM CachedMailMessage WHERE IsUnread = 1 AND Subject = ?", subject));
            var unread = cache.ExecuteScalar<int>("SELECT COUNT(*) FROM CachedMailMessage WHERE IsUnread = 1 AND FolderId <> 'spam' AND AccountEmail = ?", MailServer.Bob);
            Assert.Matches($"Label \"{MailServer.Bob}\"\\s+Label \"{unread}\"", home);
        }
        // In the second run S0329 and then S0327 are clicked before the first snapshot, which must
        // no longer list "Pay rent". Clicking bob's address then opens the mail view titled with
        // it and listing the subject.
        var shows = Shows(AppHost.Run(data, "wait 2", "click S0333", "wait 1", "click S0329", "click S0327", "wait 1", "show", "click " + MailServer.Bob, "wait 1", "show"));
        Assert.Contains("Label \"S1233\"", home);
        Assert.Contains("Label \"Pay rent\"", home);
        Assert.Contains("Border \"S0329\"", home);
        Assert.DoesNotContain("Pay rent", shows[0]);
        Assert.Contains("#CurrentFolderTitleLabel \"" + MailServer.Bob + "\"", shows[1]);
        Assert.Contains(subject, shows[1]);
        // An empty error log means neither run recorded an error.
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    [Fact]
    public void H2_CalendarWidgetOfTheWeeksTasksIsAddedAndWidgetsDeleted()
    {
        var data = AppHost.NewDataFolder();
        var shows = Shows(AppHost.Run(data, [.. NewTask("T1"), .. NewTask("T2"), .. NewTask("T3"), .. NewTask("T4"),
            "click S0333", "click S0219", "click S0387#3", "click S1741", "click S0841", "click S1744", "click S1732",
            "click −", "click −", "click S1491", "wait 1", "show", "click S0664", "wait 1", "show",
            "click S0219", "click S1579#2", "click S1572", "click S0664", "wait 1", "show",
            "click S0219", "click S1579", "click S1572", "click S1579", "click S1572", "click S0664", "wait 1", "show"]));
        Assert.Contains("\"S0841 · S1732 · S1777\"", shows[0]);
        // The day widget shows the four tasks of today, the week widget its limit of three.
        Assert.Equal(7, Regex.Matches(shows[1], "Label \"T\\d\"").Count);
        // After S1579#2 and S1572, three task labels remain. After two more removals, the S0218
        // label shows.
        Assert.Equal(3, Regex.Matches(shows[2], "Label \"T\\d\"").Count);
        Assert.Contains("Label \"S0218\"", shows[3]);
    }

    [Fact]
    public void H3_CalendarMovedFirstAndHomeHiddenOpensOnCalendarAfterRestart()
    {
        var data = AppHost.NewDataFolder();
        // The first run drags S1084S0564 ahead of S1084S0333 and switches S1214S0333 off, then
        // shows settings. The IndexOf comparison checks the new order in that snapshot.
        var first = Shows(AppHost.Run(data, "click S0696", "click S0878", "drag S1084S0564 S1084S0333", "toggle S1214S0333", "show", "click S0664"))[0];
        Assert.True(first.IndexOf("S1084S0564") < first.IndexOf("S1084S0333"));
        // Settings carries a lock instead of a switch.
        Assert.Contains("\"S0699\" [icon Lock]", first);
        Assert.DoesNotContain("S1214S0696", first);
        // The second run on the same data folder acts as the restart and must open on the calendar
        // panel with no home. After S0252, the snapshot must show S0333 ahead of S0564 again with
        // its switch on.
        var shows = Shows(AppHost.Run(data, "wait 1", "show", "click S0696", "click S0878", "click S0252", "show"));
        Assert.Contains("#CalendarPanel", shows[0]);
        Assert.DoesNotContain("VerticalStackLayout \"S0333\"", shows[0]);
        Assert.True(shows[1].IndexOf("S1084S0333") < shows[1].IndexOf("S1084S0564"));
        Assert.Contains("Switch \"S1214S0333\" [on]", shows[1]);
    }

    [Fact]
    public void H4_HelpSendsAMessageAndChecksItsInput()
    {
        var data = AppHost.NewDataFolder();
        // Eight hex digits of a new GUID make the text unique, so finding it in the shared outbox
        // log ties the entry to this run.
        var text = "Sync stops " + Guid.NewGuid().ToString("N")[..8];
        // Snapshots in order: an address with no dot in its domain, a two-letter message, a valid
        // form without consent, a form sent with consent, and the logs view opened from _logs.
        var output = AppHost.Run(data, "click S0696", "click S0878", "toggle S1214S1224", "click S0664", "click S1224",
            "type _email me@example", "type _message " + text, "click _send", "show",
            "type _email me@example.org", "type _message ab", "click _send", "show",
            "type _message " + text, "click _send", "show",
            "click _consent", "click _send", "wait 2", "show", "click _logs", "click S1010", "wait 1", "show");
        var shows = Shows(output);
        Assert.Contains("#_status \"HelpInvalidEmail\"", shows[0]);
        Assert.Contains("#_status \"S0688\"", shows[1]);
        Assert.Contains("#_status \"HelpConsentRequired\"", shows[2]);
        Assert.Contains("#_status \"S1510\"", shows[3]);
        // After the successful send the address stays, the message box is empty so its placeholder
        // shows, and consent is unticked again.
        Assert.Contains("#_email \"me@example.org\"", shows[3]);
        Assert.Contains("#_message [placeholder", shows[3]);
        Assert.Contains("#_consent [unchecked]", shows[3]);
        Assert.Contains("\"HelpNoLogs\"", shows[4]);
        Assert.Contains(text, File.ReadAllText("/var/log/velrilia-servers/cloud-outbox.log"));
    }

    [Fact]
    public void WidgetListIsNormalized()
    {
        // Worked case with 26 entries in: one weather entry, then 25 calendar entries with limit 0
        // first and 500 after, period "year" and kind "x". Twenty come out, all calendar. The
        // first limit is raised from 0 to 1 and the rest are cut from 500 to 100, each with period
        // "day" and kind "all".
        var items = Enumerable.Range(0, 25).Select(i => new HomeWidget { Type = "calendar", Limit = i == 0 ? 0 : 500, Period = "year", Kind = "x" })
            .Prepend(new HomeWidget { Type = "weather" }).ToList();
        var normalized = HomeWidgetSettings.Normalize(items);
        Assert.Equal(20, normalized.Count);
        Assert.Equal(1, normalized[0].Limit);
        Assert.All(normalized.Skip(1), w => Assert.Equal(100, w.Limit));
        Assert.All(normalized, w => Assert.Equal(("calendar", "day", "all"), (w.Type, w.Period, w.Kind)));
    }
}
