/*
 * Drives the app through scripted UI commands against the test mail server, then checks the window
 * dumps, the error log and the local SQLite cache for mail error cases. Several tests call
 * AppHost.Run more than once on one data folder, so the account and cache from one run carry into
 * the next. Between runs they edit the credential store or the database to cause the failure.
 * Tests that use CloudHost keep one app running across command batches, so the server folder or
 * sync state can change while the app still shows it.
 */
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>Error cases of the mail jobs (M1–M19) that the job tests do not reach.</summary>
public class MailEdgeCaseTests
{
    /// <summary>
    /// Each "show" writes a dump that starts with "window: ". Skip(1) drops the text before the
    /// first dump, so index 0 is the first show.
    /// </summary>
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    private static void StorePassword(string data, string from, string to)
    {
        var path = Path.Combine(data, "User Name", "app.velrilia.client", "Settings", "securestorage.json");
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
    }

    /// <summary>
    /// Splitting on n markers gives n + 1 pieces. The tests only compare two counts, so the
    /// constant offset does not matter.
    /// </summary>
    private static int Entries(string data) => AppHost.ErrorLog(data).Split("\ncontext=").Length;

    [Fact]
    public void M1_M3_M4_M5_M12_ThreatRejectedBlankAndUnreadableCredentials()
    {
        // Both messages are sent before the data folder exists, so the first sync of the account
        // picks them up.
        string subject = Unique("M1re"), threat = Unique("M5threat");
        Send(subject);
        Send(threat);
        var data = AppHost.NewDataFolder();
        AppHost.Run(data, AddBob);
        // Asserting exactly one updated row proves the message reached the cache before the next
        // run reads it as a threat.
        using (var db = new SQLite.SQLiteConnection(Path.Combine(data, "User Name", "app.velrilia.client", "Data", "velrilia.db3")))
            Assert.Equal(1, db.Execute("UPDATE CachedMailMessage SET AntivirusStatus = ? WHERE Subject = ?", (int)VelriLia.Models.MailAntivirusStatus.Threat, threat));
        // With the wrong password, the next run's server logins fail, and the error log gets the
        // AuthenticationException checked below.
        StorePassword(data, "\\u0022bob-app-pass\\u0022", "\\u0022wrong-pass\\u0022");
        // The five dumps are taken after opening the threat message, after opening the normal
        // message, after leaving it, after the message settings, and after opening bob's server
        // folder list.
        var rejected = Shows(AppHost.Run(data, "wait 6", "click S1233", "wait 8", "click " + threat, "wait 2", "show", "click S0994", "wait 1",
            "click " + subject, "wait 6", "show", "click S0463", "wait 1", "show",
            "click MessageSettingsButton", "click S1082", "click S1082", "wait 4", "show", "click S0463",
            "click icon Menu", "click ServerFoldersList/" + Bob, "wait 8", "show"));
        Assert.Contains("Label \"AntivirusThreatOpenTitle\"", rejected[0]);
        Assert.DoesNotContain("#DesktopMessageDetail", rejected[0]);
        Assert.Contains("Label \"S1104\"", rejected[1]);
        Assert.Contains("#MessageLoadingText \"S0743\"", rejected[2]);
        Assert.Contains("Label \"S1387\"", rejected[3]);
        // Only the text after the inbox collection marker counts, so a match in a title or a
        // detail pane does not pass.
        Assert.Contains("Label \"" + subject + "\"", rejected[3].Split("#InboxCollection")[1]);
        Assert.Contains("Label \"S0749\"", rejected[4]);
        Assert.Contains("type=MailKit.Security.AuthenticationException", AppHost.ErrorLog(data));
        // This count is taken before the blank-password run. The assertion after that run shows a
        // blank password adds no error log entry.
        var logged = Entries(data);
        StorePassword(data, "\\u0022wrong-pass\\u0022", "\\u0022\\u0022");
        var blank = Shows(AppHost.Run(data, "wait 6", "click S1233", "wait 8", "click icon Menu", "wait 2", "show", "click icon Back",
            "click " + subject, "wait 4", "click MessageSettingsButton", "click S1082", "wait 2", "show"));
        // The newline and eight spaces require a Button indented directly under the folder list in
        // the dump.
        Assert.Contains("#ServerFoldersList\n        Button", blank[0]);
        Assert.Contains("Label \"S1073\"", blank[1]);
        Assert.Equal(logged, Entries(data));
        // Turning "[{" into "[{{" makes the file invalid JSON, so the next run cannot read the
        // stored credentials at all.
        StorePassword(data, "[{", "[{{");
        var unreadable = Shows(AppHost.Run(data, "wait 6", "click S1233", "wait 2", "show", "click S0696", "click SettingsDirectory/S1233", "click S1177", "show"));
        Assert.DoesNotContain("Label \"S1104\"", unreadable[0]);
        Assert.Contains("#AccountConnectionStatus \"S0131\"", unreadable[1]);
    }

    [Fact]
    public void M4_DeletedLocalFolderThatWasOpenFallsBackToTheInbox()
    {
        var folder = Unique("Junk");
        // Creates a local folder from the rules settings, opens it, then deletes it from the same
        // settings while it is still the open folder.
        var shows = Shows(AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S1233", "wait 1", "click icon Menu", "click S1061", "wait 1",
            "click S1480", "type Entry " + folder, "click S1476", "wait 1", "click S1233", "wait 1", "click icon Menu", "click " + folder, "wait 2", "show",
            "click icon Menu", "click S1061", "wait 1", "click S1597", "click S1572", "wait 2", "click _settingsBack", "wait 1", "show"));
        Assert.Contains("#CurrentFolderTitleLabel \"" + folder + "\"", shows[0]);
        Assert.Contains("#CurrentFolderTitleLabel \"S0285\"", shows[1]);
        // The deleted folder's name must not appear anywhere in the second dump, including the
        // menu.
        Assert.DoesNotContain(folder, shows[1]);
    }

    [Fact]
    public async Task M12_SenderFilterRefusesADisplayNameSender()
    {
        var rules = new VelriLia.Services.MailAutomationRuleService(Path.Combine(AppHost.NewDataFolder(), "rules.db3"));
        // A sender written as "Name <address>" is refused. The exception's Message is the key
        // "MailFilterInvalid", not display text.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => rules.AddAsync("google", Bob, "Ann <" + Ann + ">", "delete", 1, 1));
        Assert.Equal("MailFilterInvalid", refused.Message);
    }

    [Fact]
    public void M11_FlagOnASearchHitOfARenumberedFolderIsRefusedBeforeTheServer()
    {
        string folder = Unique("M11uv"), subject = Unique("M11stale"), data = AppHost.NewDataFolder();
        MailBrowseTests.Append(folder, (Ann, subject, MailKit.MessageFlags.None, null));
        using (var host = new CloudHost(data))
        {
            // A global search lists the message as a hit, and the cache then records the folder's
            // current UidValidity.
            host.Run([.. AddBob, "click icon Menu", "click ServerFoldersList/" + Bob, "wait 8", "click " + folder, "wait 10", "click SearchIconLabel",
                "type SearchEntry " + subject + "\\n", "wait 2", "click SearchFiltersButton", "toggle MailSearchGlobal", "click SearchButton", "wait 6"]);
            using (var db = new SQLite.SQLiteConnection(Path.Combine(data, "User Name", "app.velrilia.client", "Data", "velrilia.db3")))
                Assert.Equal(1, db.Execute("UPDATE MailSyncState SET UidValidity = UidValidity + 1 WHERE StateKey = ?", Bob + ":" + VelriLia.Models.MailFolderIds.Server(Bob, folder)));
            var shown = host.Run("click InboxCollection/_hitTarget", "wait 4", "show");
            Assert.Contains("Label \"S1654\"", shown);
        }
        // Indexing by folder throws if the message is not in that folder, so this also checks that
        // the message is still there.
        var flags = Find(subject)[folder];
        // The folder is dropped before the assertions, so a failed assertion still leaves no test
        // folder on the server.
        MailBrowseTests.Drop(folder);
        Assert.False(flags.HasFlag(MailKit.MessageFlags.Flagged));
        Assert.Matches("context=mail.flag\\s+account=\\s+type=System.InvalidOperationException", AppHost.ErrorLog(data));
    }

    [Fact]
    public void M10_AttachmentOfAMessageGoneFromTheServerIsNotDownloaded()
    {
        string folder = Unique("M10gone"), subject = Unique("M10gone"), data = AppHost.NewDataFolder();
        MailBrowseTests.Append(folder, (Ann, subject, MailKit.MessageFlags.None, subject + ".zip"));
        using (var host = new CloudHost(data))
        {
            host.Run([.. AddBob, "click icon Menu", "click ServerFoldersList/" + Bob, "wait 8", "click " + folder, "wait 10", "click " + subject, "wait 6"]);
            // Removes the message from the server after the app has opened it, so the attachment
            // link shown still points to a message that no longer exists.
            MailBrowseTests.Drop(folder, subject);
            var shown = host.Run("click " + subject + ".zip", "wait 6", "show");
            Assert.Contains("#StatusLabel \"S1042\"", shown);
        }
        MailBrowseTests.Drop(folder);
        Assert.Matches("context=mail.attachment.download\\s+account=\\s+type=System.InvalidOperationException", AppHost.ErrorLog(data));
    }
}
