/*
 * Each test creates its own uniquely named server folder in bob's mailbox with
 * MailBrowseTests.Append and removes it with Drop. OpenFolder gives the shared command prefix that
 * adds the account and opens that folder. Between command batches, the tests change the server or
 * the cache under a running CloudHost. They then check the dumps, the error log, and the result of
 * a LimitedTransferProgress call.
 */
using MailKit;
using VelriLia.Models;
using VelriLia.Services;
using static VelriLia.Tests.MailBrowseTests;
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>Error paths of M5, M10 and M11 on a server folder of bob's mailbox made for the test.</summary>
public class MailErrorPathTests
{
    /// <summary>
    /// Adds bob's account, opens his server folder list, then the given folder. The waits give the
    /// sync time to finish.
    /// </summary>
    internal static string[] OpenFolder(string folder) => [.. AddBob, "click icon Menu", "click ServerFoldersList/" + Bob, "wait 8", "click " + folder, "wait 10"];

    [Fact]
    public void M5_SearchHitOfAFolderWhoseUidValidityChangedIsRefused()
    {
        string folder = Unique("M5uv"), subject = Unique("M5stale"), data = AppHost.NewDataFolder();
        Append(folder, (Ann, subject, MessageFlags.None, null));
        using (var host = new CloudHost(data))
        {
            host.Run([.. OpenFolder(folder), "click SearchIconLabel", "type SearchEntry " + subject + "\\n", "wait 2",
                "click SearchFiltersButton", "toggle MailSearchGlobal", "click SearchButton", "wait 6"]);
            // What the app's next sync stores once the server has renumbered the folder.
            using (var db = new SQLite.SQLiteConnection(Path.Combine(data, "User Name", "app.velrilia.client", "Data", "velrilia.db3")))
                Assert.Equal(1, db.Execute("UPDATE MailSyncState SET UidValidity = UidValidity + 1 WHERE StateKey = ?", Bob + ":" + MailFolderIds.Server(Bob, folder)));
            // Opening the hit uses the stale UID, so the app refuses it instead of loading the
            // message.
            var shown = host.Run("click InboxCollection/" + subject, "wait 6", "show");
            Assert.Contains("Label \"S1104\"", shown);
        }
        Drop(folder);
        // The pattern allows only whitespace after "account=", so the logged entry has an empty
        // account field.
        Assert.Matches("context=mail.message.load\\s+account=\\s+type=System.InvalidOperationException", AppHost.ErrorLog(data));
    }

    [Fact]
    public void M10_PartOver25MiBIsNotDownloadedAndABlockedTypeIsNotOpened()
    {
        string folder = Unique("M10cap"), big = Unique("M10big"), exe = Unique("M10exe"), data = AppHost.NewDataFolder();
        // Puts two messages in one folder: one with a .bin attachment to download, and one with an
        // .exe attachment to open.
        Append(folder, (Ann, big, MessageFlags.None, big + ".bin"), (Ann, exe, MessageFlags.None, exe + ".exe"));
        var output = AppHost.Run(data, [.. OpenFolder(folder), "click " + big, "wait 6", "click " + big + ".bin", "wait 6", "show", "back", "wait 1",
            "click " + exe, "wait 6", "click " + exe + ".exe", "wait 4", "click S0982", "show"]);
        Drop(folder);
        var shows = output.Split("window: ").Skip(1).ToArray();
        Assert.Contains("#StatusLabel \"S1042\"", shows[0]);
        Assert.Contains("code=MAIL-004", AppHost.ErrorLog(data));
        Assert.Contains("Label \"S0979\"", shows[1]);
        Assert.Contains("Label \"S1693\"", shows[1]);
        // The limit is 26,214,400 bytes (25 × 1024 × 1024). Reporting 26,214,401, one byte over,
        // throws with the key "S0226" as the message.
        var transfer = Assert.Throws<InvalidDataException>(() => new LimitedTransferProgress(26214400L, null).Report(26214401L));
        Assert.Equal("S0226", transfer.Message);
    }

    [Fact]
    public void M11_FlagTheServerNoLongerTakesIsRolledBack()
    {
        string folder = Unique("M11gone"), subject = Unique("M11gone"), data = AppHost.NewDataFolder();
        Append(folder, (Ann, subject, MessageFlags.None, null));
        using var host = new CloudHost(data);
        host.Run(OpenFolder(folder));
        // Removes the message from the server while the app still lists it, so the flag change has
        // no message to act on.
        Drop(folder, subject);
        var shown = host.Run("click " + subject + "/_hitTarget", "wait 8", "show");
        Drop(folder);
        Assert.Contains("Label \"S1654\"", shown);
        Assert.Contains("Label \"S0780\"", shown);
        // Takes the text between the last tappable grid and the subject, which is the message's
        // own row. The flag view there must show the rolled-back state.
        Assert.Contains("MailFlagView \"S1232\"", shown.Split(subject)[0].Split("Grid [tap]")[^1]);
    }
}
