/*
 * Checks the calendar features end to end. Most tests start the host through AppHost with a script
 * of clicks and typed text, read the screens that each "show" prints, and check the server's state
 * directly over CalDAV with HttpClient. Request builds authenticated requests relative to the Ann
 * collection. Events lists that collection with PROPFIND and fetches each .ics file with GET to
 * get its url, ETag and text, while Put and Remove write or delete events, sending If-Match when
 * an ETag is known. Each test marks its events with a fresh id from CalendarTests.Id, so its
 * finally block removes only its own events. The last test calls CalDavClient without the host.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>The online calendar jobs C6–C8 through the host, against radicale (README "Servers").</summary>
public class CalDavTests
{
    /// <summary>
    /// Every relative url, whether a file name given to Put or an href from a listing, is resolved
    /// against this collection.
    /// </summary>
    private const string Ann = "https://caldav.yandex.ru/ann%40yandex.ru/calendar/";
    /// <summary>
    /// One client for the whole class. It talks to the server directly, not through the app.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static HttpRequestMessage Request(string method, string url, string? body = null, string? etag = null)
    {
        // new Uri(base, url) keeps an absolute url, appends a bare name such as remote-x.ics after
        // the collection's trailing slash, and makes an href that starts with "/" replace the
        // whole path.
        var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(Ann), url));
        // Basic authentication sends "login:password" as UTF-8 bytes in Base64.
        request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("ann@yandex.ru:ann-app-pass")));
        // With Depth 1, PROPFIND lists the collection's direct members as well as the collection
        // itself.
        if (method == "PROPFIND") request.Headers.Add("Depth", "1");
        // With If-Match the server refuses the write or delete when the event has changed since
        // that ETag was read.
        if (etag is not null) request.Headers.IfMatch.Add(EntityTagHeaderValue.Parse(etag));
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "text/calendar");
        return request;
    }

    /// <summary>Ann's events whose text holds the given text: url, etag and iCalendar text.</summary>
    private static List<(string Url, string ETag, string Ics)> Events(string containing)
    {
        // .Result blocks on the read; these helpers are synchronous.
        var list = Http.Send(Request("PROPFIND", Ann)).Content.ReadAsStringAsync().Result;
        // Takes each href ending in .ics, with Distinct removing repeats, GETs it, and keeps the
        // absolute url, the ETag and the body when the body contains the given text.
        return Regex.Matches(list, @"<href>([^<]*\.ics)</href>").Select(m => m.Groups[1].Value).Distinct()
            .Select(href => Http.Send(Request("GET", href)))
            .Select(r => (r.RequestMessage!.RequestUri!.AbsoluteUri, r.Headers.ETag!.ToString(), r.Content.ReadAsStringAsync().Result))
            .Where(e => e.Item3.Contains(containing)).ToList();
    }

    private static void Remove(string containing)
    {
        // Deletes each match with its current ETag. Results are not checked, so cleanup carries on
        // past a failed delete.
        foreach (var (url, etag, _) in Events(containing)) Http.Send(Request("DELETE", url, etag: etag));
    }

    /// <summary>
    /// Fails the test unless the server answers with a 2xx status.
    /// </summary>
    private static void Put(string url, string ics, string? etag = null) =>
        Assert.True(Http.Send(Request("PUT", url, ics, etag)).IsSuccessStatusCode);

    /// <summary>
    /// Splits on the "window: " marker that each show prints and drops the text before the first
    /// one. Removing \r lets the expected "\n" layouts match on any line ending.
    /// </summary>
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).Select(s => s.Replace("\r", "")).ToArray();

    /// <summary>Today's cell in the month grid: a day number can also stand among the previous month's leading days.</summary>
    private static string TodayCell()
    {
        var today = DateTime.Today;
        var first = new DateTime(today.Year, today.Month, 1);
        // Counts the previous month's days shown before the 1st in a week that starts on Monday:
        // Sunday (0) gives 6 and Monday (1) gives 0.
        var leading = ((int)first.DayOfWeek + 6) % 7;
        // Traced: a month that starts on a Wednesday has 2 leading days, 30 and 31 of a 31-day
        // month, so on the 30th, 30 > 31 − 2 and the script clicks "30#2", the second cell with
        // that number.
        return today.Day > first.AddDays(-1).Day - leading ? $"\"{today.Day}#2\"" : today.Day.ToString();
    }

    /// <summary>
    /// The steps to connect a calendar account, plus one extra click when mail is true, and a
    /// 3-second wait for the server.
    /// </summary>
    private static string[] Connect(string login, string password, string label, bool mail = false) =>
        ["click S1175", "wait 1", "click S0390", "wait 1", .. mail ? new[] { "click S0899" } : [],
         $"type _login {login}", $"type _password {password}", $"type _label {label}", "click S1170", "wait 3"];

    [Fact]
    public void C6_ConnectRefusesThenListsAndDisconnects()
    {
        var data = AppHost.NewDataFolder();
        var label = "Eve " + CalendarTests.Id();
        // One session: a bad code, a connect with mail, a wrong password, the right password, then
        // opening the new account and disconnecting it. Each "show" fills the next entry of shows.
        var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 1", "click S1175", "wait 1", "click S0390", "wait 1",
            "click S0250", "type S0595 bad code", "click S1170", "wait 1", "show", "click S0664", "click S0564", "wait 1",
            .. Connect("eve", "eve-app-pass", label, mail: true), "show",
            "type _login eve@mail.ru", "type _password wrong-pass", "click S1170", "wait 3", "show",
            "type _password eve-app-pass", "click S1170", "wait 3", "show", $"click \"{label}#3\"", "show", "click S0964", "wait 1", "show"]);
        var shows = Shows(output);
        // The sign-in start prints the browser line, and its scope must include calendar:all,
        // encoded as calendar%3Aall.
        Assert.Contains("browser: https://oauth.yandex.ru/authorize?", output);
        Assert.Contains("calendar%3Aall", output);
        Assert.Contains("#Status \"S0200\"", shows[0]);
        Assert.Contains("#Status \"S0190\"", shows[1]);
        // S0570 after the wrong password is the same status that CalDavClient throws for a refused
        // password in the last test.
        Assert.Contains("#Status \"S0570\"", shows[2]);
        // The new label is followed on the next line by the account login.
        Assert.Contains($"Label \"{label}\"\n            Label \"eve@mail.ru\"", shows[3]);
        Assert.Contains("Label \"S0968\"", shows[4]);
        // After disconnecting, the label is gone and the connect button is back.
        Assert.DoesNotContain(label, shows[5]);
        Assert.Contains("Button \"S0390\"", shows[5]);
    }

    [Fact]
    public void C6_YandexBrowserCodeConnectsTheCalendar()
    {
        using var app = new CloudHost(AppHost.NewDataFolder());
        // CodeFrom takes a code from the first Run's output, and the second Run types that code
        // into the same CloudHost.
        var code = CloudHost.CodeFrom(app.Run("wait 2", "click S0564", "wait 1", "click S1175", "wait 1", "click S0390", "wait 1", "click S0250", "wait 1"));
        var page = app.Run($"type S0595 {code}", "click S1170", "wait 3", "show");
        Assert.DoesNotContain("S1709", page);
        Assert.Contains("Label \"ann@yandex.ru\"", page);
    }

    [Fact]
    public void C7_RemoteEventAddedEditedAndRemovedOnRadicale()
    {
        var data = AppHost.NewDataFolder();
        var id = CalendarTests.Id();
        try
        {
            var (label, title) = ("Ann " + id, "Call " + id);
            // Connects, opens the calendar, jumps to the date, then creates and saves the event.
            var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 1", .. Connect("ann@yandex.ru", "ann-app-pass", label),
                $"click \"{label}#2\"", "wait 3", "type _date 2027-02-05", "wait 2", "click S0387", "wait 1",
                $"type S1757 {title}", "toggle S0215#2", "click S1491", "wait 3", "show"]);
            var shows = Shows(output);
            Assert.Contains($"Label \"5 February, Friday\"\n            Border [tap]\n              Label \"{title}\"\n              Label \"S0215\"", shows[0]);
            // Exactly one server event carries the title.
            var created = Assert.Single(Events("SUMMARY:" + title));
            // A DATE value with no time means the event was stored as a date-only event on that
            // day.
            Assert.Contains("DTSTART;VALUE=DATE:20270205", created.Ics);

            // The same data folder keeps the account, so this run goes straight to the calendar
            // and edits the title.
            output = AppHost.Run(data, "wait 2", "click S0564", "wait 1", "click S1175", "wait 1", $"click \"{label}#2\"", "wait 3",
                "type _date 2027-02-05", "wait 2", $"click \"{title}\"", "wait 1", $"type \"{title}#2\" {title} moved", "click S1491", "wait 3", "show");
            Assert.Contains($"Label \"{title} moved\"", Shows(output)[0]);
            // Still one event, now with the new summary, so the edit replaced the event instead of
            // adding one.
            Assert.Contains("SUMMARY:" + title + " moved", Assert.Single(Events("SUMMARY:" + title)).Ics);

            // Deleting shows a confirmation prompt (shows[0]) before the second click removes the
            // event.
            output = AppHost.Run(data, "wait 2", "click S0564", "wait 1", "click S1175", "wait 1", $"click \"{label}#2\"", "wait 3",
                "type _date 2027-02-05", "wait 2", $"click \"{title} moved\"", "wait 1", "click S1572", "wait 1", "show", "click S1572#2", "wait 3", "show");
            shows = Shows(output);
            Assert.Contains("Label \"S1604\"", shows[0]);
            Assert.DoesNotContain(title, shows[1]);
            Assert.Empty(Events("SUMMARY:" + title));
        }
        finally { Remove(id); }
    }

    [Fact]
    public void C8_SyncBothWaysConflictAndFailureReport()
    {
        var data = AppHost.NewDataFolder();
        var id = CalendarTests.Id();
        try
        {
            var today = DateTime.Today;
            // An all-day event for today whose DTEND is the next day, since an iCalendar DTEND is
            // exclusive. Lines end in CRLF, as iCalendar requires.
            Put($"remote-{id}.ics", $"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:remote-{id}@test\r\nDTSTART;VALUE=DATE:{today:yyyyMMdd}\r\n" +
                $"DTEND;VALUE=DATE:{today.AddDays(1):yyyyMMdd}\r\nDTSTAMP:20260101T000000Z\r\nSUMMARY:Remote {id}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
            // An event with guests is not edited here (CalendarEventCodec).
            Put($"meeting-{id}.ics", $"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:meeting-{id}@test\r\nDTSTART;VALUE=DATE:{today:yyyyMMdd}\r\n" +
                $"DTSTAMP:20260101T000000Z\r\nORGANIZER:mailto:bob@gmail.com\r\nATTENDEE:mailto:ann@yandex.ru\r\nSUMMARY:Meeting {id}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
            // Opens the sync settings from the start. The later run skips the first two steps with
            // [2..].
            string[] syncPage = ["click S0696", "wait 1", "click S0564#2", "wait 1", "click S1394", "wait 2"];
            // Adds two local entries, connects, turns on sync options, syncs, then opens today's
            // list and edits "Local" only in the app.
            var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 1", .. CalendarTests.NewEntry("Local " + id, $"{today:yyyy-MM-dd}"),
                .. CalendarTests.NewEntry("Fail " + id, $"{today:yyyy-MM-dd}"), .. Connect("ann@yandex.ru", "ann-app-pass", "Ann " + id),
                .. syncPage, "click S1219#3", "wait 1", "click S0479#3", "wait 1", "click S0318", "wait 1", "click S0117#3", "wait 1",
                "click S1403#3", "wait 1", "show", "click S0994", "wait 1", "click S1401", "wait 4", "show",
                "click S0564", "wait 2", $"click {TodayCell()}", "wait 1", "show",
                $"click \"Local {id}\"", $"type CalendarEntryTitleEntry Local {id} app", "click S1497", "wait 1"]);
            var shows = Shows(output);
            Assert.Contains("Label \"S1404\"", shows[0]);
            Assert.Contains("Switch \"S1403\" [off]", shows[1]);
            Assert.Contains("Switch \"S1219\" [on]", shows[1]);
            Assert.Contains("Switch \"S0479\" [on]", shows[1]);
            Assert.DoesNotContain("Button \"S1016\"", shows[1]);
            // The local entries went to radicale, the remote event came into the day list.
            Assert.Single(Events($"SUMMARY:Local {id}\r"));
            Assert.Contains($"Label \"Remote {id}\"\n            Label \"S0473\"\n            Label \"S1699 · Ann (Yandex)\"", shows[2]);
            Assert.Contains($"Label \"Local {id}\"", shows[2]);

            // Both sides change "Local"; the server's "Fail" turns into a rule the codec refuses to take in.
            var local = Events($"SUMMARY:Local {id}\r").Single();
            // The conditional write changes the server's copy of "Local", so both sides now
            // differ.
            Put(local.Url, local.Ics.Replace($"SUMMARY:Local {id}", $"SUMMARY:Local {id} server"), local.ETag);
            var fail = Events($"SUMMARY:Fail {id}").Single();
            // Adds a weekly rule on two days just before END:VEVENT.
            Put(fail.Url, fail.Ics.Replace("END:VEVENT", "RRULE:FREQ=WEEKLY;BYDAY=MO,TU\r\nEND:VEVENT"), fail.ETag);
            // Opens the meeting, edits and deletes entries, changes the error-report setting,
            // syncs, then opens the failure report.
            output = AppHost.Run(data, ["wait 2", "click S0564", "wait 2", $"click {TodayCell()}", "wait 1", $"click \"Meeting {id}\"", "wait 1", "show", "click S0463",
                $"click \"Remote {id}\"", $"type CalendarEntryTitleEntry Remote {id} edited", "click S1497", "wait 1", "click S1587", "wait 1", "show", "click S0994", "click S0696", "wait 1", "click S1027", "wait 1", "click ErrorReportingValueAnchor", "click S0833",
                "click _settingsBack", "wait 1", .. syncPage[2..], "click S1401", "wait 4", "show", "click S1016", "wait 1", "show", "click S1226",
                "click S0564", "wait 2", $"click {TodayCell()}", "wait 1", "show"]);
            shows = Shows(output);
            Assert.Contains("Label \"S1461\"", shows[0]);
            Assert.Contains("Label \"S1141\"", shows[0]);
            // A synced entry's delete prompt warns that the copy online goes too.
            Assert.Contains("Label \"S1575S0007\"", shows[1]);
            Assert.Contains("Button \"S1016\"", shows[2]);
            Assert.Contains("Label \"S1026\"", shows[3]);
            Assert.Contains("Label \"S1018\"", shows[3]);
            // The edit of the remote event was written back; a change on both sides overwrites neither:
            // the app keeps its title, radicale its own.
            Assert.Single(Events($"SUMMARY:Remote {id} edited"));
            // After sync, today's list shows the written-back edit and the app's own title for the
            // entry that both sides changed.
            Assert.Contains($"Label \"Remote {id} edited\"", shows[4]);
            Assert.Contains($"Label \"Local {id} app\"", shows[4]);
            // The server's copy keeps the title that was changed on the server.
            Assert.Contains($"SUMMARY:Local {id} server", Events($"Local {id}").Single().Ics);
            // The failed item left the CAL-001 code in the error log.
            Assert.Contains("CAL-001", AppHost.ErrorLog(data));
        }
        finally { Remove(id); }
    }

    [Fact]
    public void C8_ReportAfterAFailedSyncOpensABannerThatAnswers()
    {
        var data = AppHost.NewDataFolder();
        AppHost.Run(data, ["wait 2", "click S0564", "wait 1", .. Connect("ann@yandex.ru", "ann-app-pass", "Ann " + CalendarTests.Id())]);
        // The server refuses the stored password from now on, so the next sync fails.
        var store = Path.Combine(data, "User Name", "app.velrilia.client", "Settings", "securestorage.json");
        // Replacing the stored password in the secure storage file makes the next sync fail
        // authentication.
        File.WriteAllText(store, File.ReadAllText(store).Replace("ann-app-pass", "wrong-pass"));
        var shows = Shows(AppHost.Run(data, "wait 2", "click S0696", "wait 1", "click S0564#2", "wait 1", "click S1394", "wait 2", "click S1219#3", "wait 1",
            "click S1401", "wait 10 S0469", "click S0469", "wait 1", "click S1016", "wait 2", "show", "click S0469", "wait 1", "show"));
        // The first screen after the report has a send button; the second no longer has the
        // banner.
        Assert.Contains("Button #_send \"S1010\"\n", shows[0]);
        Assert.DoesNotContain("ErrorReportBanner", shows[1]);
    }

    [Fact]
    public void C8_ServerEditsAndDeletionsFollowBothWays()
    {
        var data = AppHost.NewDataFolder();
        var id = CalendarTests.Id();
        try
        {
            var today = $"{DateTime.Today:yyyy-MM-dd}";
            string[] sync = ["click S0696", "wait 1", "click S0564#2", "wait 1", "click S1394", "wait 2"];
            // Creates X, Y and Z locally, connects, turns on sync and syncs once.
            AppHost.Run(data, ["wait 2", "click S0564", "wait 1", .. CalendarTests.NewEntry("X " + id, today), .. CalendarTests.NewEntry("Y " + id, today),
                .. CalendarTests.NewEntry("Z " + id, today), .. Connect("ann@yandex.ru", "ann-app-pass", "Ann " + id), .. sync,
                "click S1219#3", "wait 1", "click S0479#3", "wait 1", "click S0318", "wait 1", "click S0117#3", "wait 1",
                "click S1403#3", "wait 1", "click S0221", "wait 1", "click S1401", "wait 4"]);
            // All three reached the server.
            Assert.Equal(3, Events(id).Count);
            var x = Events($"SUMMARY:X {id}").Single();
            // The server edits X and deletes Z with matching ETags, while the app deletes Y below.
            Put(x.Url, x.Ics.Replace($"SUMMARY:X {id}", $"SUMMARY:X {id} srv"), x.ETag);
            var z = Events($"SUMMARY:Z {id}").Single();
            Assert.True(Http.Send(Request("DELETE", z.Url, etag: z.ETag)).IsSuccessStatusCode);
            // The app deletes Y, syncs, then opens today's list.
            var output = AppHost.Run(data, ["wait 2", "click S0564", "wait 2", $"click {TodayCell()}", "wait 1", $"click \"Y {id}/S1587\"", "click S1572", "wait 1",
                .. sync, "click S1401", "wait 4", "show", "click S0564", "wait 2", $"click {TodayCell()}", "wait 1", "show"]);
            var shows = Shows(output);
            // The sync reported no failure.
            Assert.DoesNotContain("Button \"S1016\"", shows[0]);
            Assert.Contains($"Label \"X {id} srv\"", shows[1]);
            Assert.DoesNotContain($"Y {id}", shows[1]);
            Assert.DoesNotContain($"Z {id}", shows[1]);
            // Only X is left on the server, with its server-side title.
            Assert.Equal($"X {id} srv", Regex.Match(Assert.Single(Events(id)).Ics, "SUMMARY:(.*)").Groups[1].Value.Trim());
        }
        finally { Remove(id); }
    }

    [Fact]
    public async Task CalDavClient_RefusesStaleEditsAndWrongPasswords()
    {
        // Automatic redirects are off, so a redirect reaches the client as it is.
        var client = new CalDavClient(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }));
        var account = new CalendarAccount("t", "yandex", "ann@yandex.ru", "Ann", "ann-app-pass");
        // Discovery finds exactly one calendar, and that calendar allows writes and deletes.
        var calendar = Assert.Single(await client.DiscoverAsync(account));
        Assert.True(calendar.CanWrite && calendar.CanDelete);
        // The with copy changes only the password, and discovery then throws S0570.
        var wrong = await Assert.ThrowsAsync<CalendarProtocolException>(() => client.DiscoverAsync(account with { Password = "nope" }));
        Assert.Equal("S0570", wrong.Message);
        var day = new DateTime(2027, 2, 9);
        var title = "Stale " + CalendarTests.Id();
        // A null previous event makes SaveAsync create a new event: from 9:00 to 10:00 on the
        // given day.
        await client.SaveAsync(account, calendar, new CalendarEventDraft(title, "", "", day.AddHours(9), day.AddHours(10), false), null, default);
        var loaded = (await client.EventsAsync(account, calendar, day, day.AddDays(1))).Single(e => e.Title == title);
        var (url, etag, ics) = Events("SUMMARY:" + title).Single();
        // A server-side edit gives the event a new ETag, so the loaded copy is now stale.
        Put(url, ics.Replace("SUMMARY:" + title, "SUMMARY:" + title + " elsewhere"), etag);
        // Saving over the stale copy is refused with S1460.
        var stale = await Assert.ThrowsAsync<CalendarProtocolException>(() => client.SaveAsync(account, calendar,
            new CalendarEventDraft(title + " here", "", "", day.AddHours(9), day.AddHours(10), false), loaded, default));
        Assert.Equal("S1460", stale.Message);
        // Deleting the stale copy is refused too.
        await Assert.ThrowsAsync<CalendarProtocolException>(() => client.DeleteAsync(account, calendar, loaded, default));
        var fresh = (await client.EventsAsync(account, calendar, day, day.AddDays(1))).Single(e => e.Title == title + " elsewhere");
        // A freshly loaded copy carries the current ETag, and deleting it succeeds.
        await client.DeleteAsync(account, calendar, fresh, default);
        Assert.Empty(Events("SUMMARY:" + title));
    }
}
