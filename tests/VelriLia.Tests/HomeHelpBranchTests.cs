/*
 * Drives the app through scripted command lists to reach edge branches of home widgets, bottom
 * navigation and the help form, then checks the window snapshots the runs print. AppHost.Run
 * executes the commands against a data folder and returns one output string. Shows cuts that
 * string into one snapshot per "show" command, so each assertion index follows the order of those
 * commands. Where a live signed-in session is needed, a CloudHost is used and disposed when its
 * test ends. The navigation test also calls BottomNavigationSettings.Normalize directly before
 * checking how a run copes with an unreadable stored list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using VelriLia.Services;

namespace VelriLia.Tests;

/// <summary>Branches of H2–H4, U3 and U4 that the job tests do not pass through.</summary>
public class HomeHelpBranchTests
{
    /// <summary>
    /// Splitting on the marker and skipping the first piece drops whatever was printed before the
    /// first snapshot; "x window: A window: B" gives ["A ", "B"].
    /// </summary>
    static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    /// <summary>
    /// Three snapshots are taken. The first comes after adding widgets until one more is attempted.
    /// The second comes after the help form is sent with an address that carries a display name.
    /// The third comes after a message carrying a #status=429 marker is sent; 429 is the HTTP code
    /// for too many requests.
    /// </summary>
    [Fact]
    public void TwentyFirstWidgetDisplayNameAddressAndRateLimitAreRefused()
    {
        var data = AppHost.NewDataFolder();
        // Repeat yields 18 copies of the two-command pair, and SelectMany flattens them into 36
        // commands spread into the list. One more "click S0387" follows without its closing "click
        // S1491", so shows[0] captures the screen at that point.
        var shows = Shows(AppHost.Run(data, ["click S0333", "click S0219", .. Enumerable.Repeat<string[]>(["click S0387", "click S1491"], 18).SelectMany(c => c),
            "click S0387", "show", "click S1226", "click S0664", "click S0696",
            "click S0878", "toggle S1214S1224", "click S0664", "click S1224",
            "type _email Me <me@example.org>", "type _message Sync stops", "click _consent", "click _send", "show",
            "type _email me@example.org", "type _message Sync stops #status=429", "click _send", "wait 2", "show"]));
        Assert.Contains("Label \"S0647\"", shows[0]);
        Assert.Contains("#_status \"HelpInvalidEmail\"", shows[1]);
        Assert.Contains("#_status \"S1435\"", shows[2]);
    }

    [Fact]
    public void FeedbackOnASessionTheServerEndedAsksToSignInAgain()
    {
        // The using declaration disposes the host when the test ends, after Quit has already run.
        using var app = new CloudHost(AppHost.NewDataFolder());
        app.Register(CloudHost.NewEmail("h4")).Do("wait 3").Show();
        // The session ends at the server while the app still holds it, as a sign-out on the web would end it.
        var store = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.Data, "User Name", "app.velrilia.client", "Settings", "securestorage.json")));
        var token = JsonDocument.Parse(store.RootElement.GetProperty("elratra.cloud.session.v1").GetString()!).RootElement.GetProperty("Token").GetString();
        // The logout is posted with an empty JSON object as its body and the stored token as
        // bearer. EnsureSuccessStatusCode throws on any non-success reply, so the test stops
        // before touching the app if the session was not ended.
        using var logout = new HttpRequestMessage(HttpMethod.Post, "https://cloud-service.example/api/auth/logout") { Content = JsonContent.Create(new { }) };
        logout.Headers.Authorization = new("Bearer", token);
        new HttpClient().Send(logout).EnsureSuccessStatusCode();
        // The app still holds the ended session, opens help through the settings list, and sends a
        // valid message with consent; the status shown must be S1371.
        app.Do("click S0664", "click _settingsBack", "click S0878", "toggle S1214S1224", "click S0664", "click S1224",
            "type _email me@example.org", "type _message Sync stops", "click _consent", "click _send");
        Assert.Contains("#_status \"S1371\"", app.Await("#_status"));
        app.Quit();
    }

    [Fact]
    public void ClearingTheErrorLogClearsTheImapDiagnosticsOfTheLastRun()
    {
        var data = AppHost.NewDataFolder();
        // A first run adds bob so the diagnostics log has content. Its first line is kept so the
        // test can check later that clearing removed it.
        AppHost.Run(data, MailServer.AddBob);
        var imap = Path.Combine(data, "User Name", "app.velrilia.client", "Data", "imap-diagnostics.jsonl");
        var earlier = File.ReadAllLines(imap)[0];
        // Only one snapshot is taken, before S1572 and S1030 are clicked. The label assertion
        // therefore sees the state before clearing, while the file check reads the file after the
        // whole run.
        var show = Shows(AppHost.Run(data, "wait 2", "click S0696", "click S1027", "click MailDiagnosticsDisclosureIcon", "click ErrorLogDisclosureIcon", "wait 1", "show",
            "click S1572", "click S1030", "wait 1"))[0];
        // The synced account shows its last sync time.
        Assert.Contains("#MailDiagnosticsLabel \"S0630\\nS1029\\nS0114\"", show);
        Assert.DoesNotContain(earlier, File.ReadAllText(imap));
    }

    [Fact]
    public void PerformanceModeTurnsMaximumPrivacyOff()
    {
        // The first snapshot comes after the switch under S0605 is turned on, the second after
        // S1456 is chosen as the performance value. The \s+ in the patterns lets the label and its
        // switch sit on separate lines.
        var shows = Shows(AppHost.Run(AppHost.NewDataFolder(), "click S0696", "click S0605", "wait 1", "toggle Switch:1", "wait 1", "show",
            "click S0664", "click _settingsBack", "click S0925", "click PerformanceValueAnchor", "click S1456", "click S0664", "click S0605", "wait 1", "show"));
        Assert.Matches("Label \"PrivacyMaximum\"\\s+Switch \\[on\\]", shows[0]);
        Assert.Matches("Label \"PrivacyMaximum\"\\s+Switch \\[off\\]", shows[1]);
    }

    [Fact]
    public void CorruptNavigationListKeepsAllSevenSectionsAndSettingsVisible()
    {
        // Trace of the input: the null entry is dropped, the first calendar is kept with Visible
        // false, and weather and the second calendar are dropped. Settings is kept but made
        // visible. The five missing sections follow in default order, with help hidden.
        var sections = BottomNavigationSettings.Normalize([null!, new("calendar", "", false), new("weather", ""), new("calendar", ""), new("settings", "", false)]);
        Assert.Equal(["calendar", "settings", "home", "mail", "documents", "assistant", "help"], sections.Select(s => s.Id));
        Assert.Equal([false, true, true, true, true, true, false], sections.Select(s => s.Visible));
        // A stored list that is not JSON at all opens on the default order.
        var data = AppHost.NewDataFolder();
        Directory.CreateDirectory(Path.Combine(data, "User Name", "app.velrilia.client", "Settings"));
        // Writes a preferences.json whose bottom-navigation entry is the cut-off text "[{", which
        // cannot be parsed as a list.
        File.WriteAllText(Path.Combine(data, "User Name", "app.velrilia.client", "Settings", "preferences.json"), "{\"\":{\"ui.bottom-navigation.v1\":\"[{\"}}");
        var shows = Shows(AppHost.Run(data, "wait 1", "show", "click S0696", "click S0878", "show"));
        Assert.Contains("HomePanel #HomeDashboard", shows[0]);
        // The regex takes every Grid caption that starts with S1084 and keeps the id after it,
        // giving the seven rows in screen order.
        Assert.Equal(["S0333", "S0696", "S1233", "S0564", "S0404", "S0135", "S1224"],
            System.Text.RegularExpressions.Regex.Matches(shows[1], "Grid \"S1084(S\\d+)\"").Select(m => m.Groups[1].Value));
    }
}
