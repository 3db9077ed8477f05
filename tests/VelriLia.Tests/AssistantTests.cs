using System.Globalization;

namespace VelriLia.Tests;

/// <summary>Assistant jobs A1..A4 through the host, against the cloud, GigaChat and Yandex stand-ins.</summary>
public class AssistantTests
{
    /// <summary>
    /// Types the text followed by an escaped newline and waits. With consent true it also clicks
    /// S1310 and waits longer. Later requests in a run often pass false, as in A3 and A4.
    /// </summary>
    static string[] Ask(string text, bool consent = true) => consent
        ? ["type _input " + text + "\\n", "wait 2", "click S1310", "wait 3"] : ["type _input " + text + "\\n", "wait 2"];

    [Fact]
    public void A1_CreatedTaskAppearsOnItsDayInTheCalendar()
    {
        var data = CloudHost.SignedIn();
        var today = DateTime.Today;
        // Picks the 25th of this month, or of the next month once today is past the 25th. On the
        // 28th the task lands on the next month's 25th; on the 10th it lands on this month's.
        // Every month has a 25th, so AddMonths never shifts the day.
        var day = new DateTime(today.Year, today.Month, 25).AddMonths(today.Day > 25 ? 1 : 0);
        var output = AppHost.Run(data, ["wait 2", "click S0135", "wait 1", .. Ask($"create task \"pay rent\" on {day:yyyy-MM-dd}"),
            "click S1476", "wait 2", "show", "click _messages/S0993", "wait 2", "show"]);
        // shows[0] is the chat after the request; shows[1] is the screen opened from the message.
        var shows = AppHost.Shows(output);
        Assert.Contains("Label #_status \"S0459\"", shows[0]);
        Assert.Contains("#CalendarEntryTitleEntry \"pay rent\"", shows[1]);
        // The request names the day as yyyy-MM-dd, but the calendar entry is checked in MM/dd/yyyy
        // with the invariant culture.
        Assert.Contains(day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), shows[1]);
        Assert.Equal("", AppHost.ErrorLog(data));
    }

    [Fact]
    public void A1_TaskInAnUnknownGroupIsRefused()
    {
        var data = CloudHost.SignedIn();
        var output = AppHost.Run(data, ["wait 2", "click S0135", "wait 1", .. Ask("create task \"pay rent\" in group \"Nowhere\""), "show"]);
        Assert.Contains("Label #_status \"S0340\"", AppHost.Shows(output)[0]);
    }

    [Fact]
    public void A2_FoundMailIsListedAndOpensBesideTheChat()
    {
        var data = CloudHost.SignedIn(withMail: true);
        var output = AppHost.Run(data, ["wait 2", "click S0135", "wait 1", .. Ask("mail from bob@gmail.com \"Report attached\""), "wait 20 S0684", "show",
            "click \"_assistantResults/Report attached\"", "wait 3", "show"]);
        var shows = AppHost.Shows(output);
        Assert.Contains("Label \"S1097\"", shows[0]);
        Assert.Contains("Label #_status \"S0684\"", shows[0]);
        // Only the mail matching the sender and subject may be listed, not the one titled "Weekly
        // digest".
        Assert.DoesNotContain("Weekly digest", shows[0]);
        Assert.Contains("MessageDetailView #DesktopMessageDetail", shows[1]);
    }

    [Fact]
    public void A3_HistoryIsRebuiltThenDeletedAndCleared()
    {
        var data = CloudHost.SignedIn();
        // The first run only builds the history; its output is not checked.
        AppHost.Run(data, ["wait 2", "click S0135", "wait 1", .. Ask("list groups"), .. Ask("list notes", false), .. Ask("list tasks", false)]);
        // This second run on the same folder starts from the history the first run left.
        var output = AppHost.Run(data, "wait 2", "click S0135", "wait 2", "show", "click _messages/S1588", "click S1572", "wait 1", "show",
            "click S1035", "click S1030", "wait 1", "show");
        var shows = AppHost.Shows(output);
        Assert.Matches("(?s)\"list groups\".*\"S0680\".*\"list notes\".*\"list tasks\"", shows[0]);
        Assert.DoesNotContain("list groups", shows[1]);
        Assert.Contains("list notes", shows[1]);
        Assert.DoesNotContain("list", shows[2]);
        // A third run checks that the cleared history stays empty after a restart.
        var restarted = AppHost.Shows(AppHost.Run(data, "wait 2", "click S0135", "wait 2", "show"))[0];
        Assert.DoesNotContain("\"list", restarted);
    }

    [Fact]
    public void A4_PersonalGigaChatAndYandexKeysAreSavedChosenAndRemoved()
    {
        var data = CloudHost.SignedIn();
        // A base64 "id:secret" pair is entered first with an empty name, then named Mine with an
        // invalid key, then with the valid key. Those attempts give shows[0] to shows[2].
        var key = Convert.ToBase64String("mine-id:mine-secret"u8.ToArray());
        var output = AppHost.Run(data, ["wait 2", "click S0696", "click S0847", "wait 1",
            "click S1172", "click S0053", "type _name \"\"", "type _key " + key, "click S1503", "wait 1", "show",
            "type _name Mine", "type _key not-a-key", "click S1503", "wait 1", "show",
            "type _key " + key, "click S1503", "wait 1", "show",
            "click S1172", "click S1702", "type _name Ya", "type _key yc-secret", "type _folder b1gfolder01", "click S1503", "wait 1",
            "click S0664", "wait 1", "click S0135", "wait 1", "click _settings", "click \"2. Mine\"", .. Ask("list groups"), "show",
            "click _settings", "click \"3. Ya\"", .. Ask("search calendar tasks"), .. Ask("list notes #status=429", false), "show",
            "click _settings", "click \"2. Mine\"", "click S0696", "click S0847", "wait 1", "click S1600", "click S1572", "wait 1", "click S0664", "click S0135", "wait 1", "show"]);
        // shows[3] and shows[4] are chats through Mine and Ya. shows[5] follows removing Mine.
        var shows = AppHost.Shows(output);
        Assert.Contains("#_status \"S0203\"", shows[0]);
        Assert.Contains("#_status \"S0192\"", shows[1]);
        Assert.Contains("#_status \"S1155\"", shows[2]);
        Assert.Contains("Label \"Mine\"", shows[2]);
        Assert.Contains("#_model \"Mine\" [tap]", shows[3]);
        Assert.Contains("#_status \"S0680\"", shows[3]);
        Assert.Contains("#_model \"Ya\" [tap]", shows[4]);
        Assert.Contains("#_status \"S0681\"", shows[4]);
        Assert.Contains("#_status \"S1245\"", shows[4]);
        // Removing the active connection returns the chat to the built-in assistant.
        Assert.Contains("#_model \"S1701\" [tap]", shows[5]);
    }

    [Fact]
    public void RequestsAreRefusedSignedOutWithoutConsentOrAiAndErrorsShowTheirMessages()
    {
        // A fresh data folder is signed out, so the typed request must not appear as a message.
        var signedOut = AppHost.Shows(AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S0135", "wait 1", "type _input list groups\\n", "wait 1", "show"))[0];
        Assert.Contains("Button \"S0248\"", signedOut);
        Assert.DoesNotContain("Label \"list groups\"", signedOut);
        var data = CloudHost.SignedIn();
        // A request of 2001 characters is sent before the first show, and the shows[0] check
        // expects neither it nor the earlier request as a message.
        var output = AppHost.Run(data, ["wait 2", "click S0135", "wait 1", "type _input list groups\\n", "wait 2", "click S0994", "wait 1",
            "type _input " + new string('x', 2001) + "\\n", "wait 1", "show",
            .. Ask("create task \"rent\" #status=502"), .. Ask("list groups #status=429", false), .. Ask("mail from nobody@example.org", false), "show",
            "click S0696", "click S0605", "wait 1", "toggle Switch:9", "wait 1", "show", "back", "wait 1", "click S0135", "wait 1", "type _input list groups\\n", "wait 2", "show"]);
        var shows = AppHost.Shows(output);
        Assert.DoesNotContain("Label \"list groups\"", shows[0]);
        Assert.DoesNotContain("Label \"xxxx", shows[0]);
        // The three error statuses from the tagged requests must appear in the order the requests
        // were sent.
        Assert.Matches("(?s)\"S0805\".*\"S0412\".*\"S1121\"", shows[1]);
        Assert.Contains("Label \"PrivacyAI\"\n  Switch [off]", shows[2]);
        Assert.Contains("Label \"PrivacyAiBlocked\"", shows[3]);
    }
}
