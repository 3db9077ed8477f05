/*
 * Drives the app host with scripted commands, either one run through AppHost.Run or a CloudHost
 * kept open between batches, and checks the text each show printed together with what the IMAP
 * server holds afterwards. Most tests send mail first, then prefix the AddBob commands to their
 * own. They read the printed pages in order through Shows or LastShow. Unique subjects and folder
 * names keep each search in Find or FolderExists to the current test's messages.
 */
using MailKit;
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>Mail jobs M1–M14 through the host against the local dovecot and postfix, on bob's Gmail mailbox.</summary>
public class MailJobTests
{
    /// <summary>
    /// Splits at every page marker and drops the text before the first one, so index 0 is the first
    /// show and [^1] the last; "x window: A window: B" gives ["A ", "B"].
    /// </summary>
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    /// <summary>
    /// Flattens the command groups into one host run; Run(data, AddBob, ["show"]) sends AddBob's
    /// twelve commands and then "show".
    /// </summary>
    private static string Run(string data, params string[][] parts) => AppHost.Run(data, parts.SelectMany(p => p).ToArray());

    [Fact]
    public void M1_WrongPasswordIsRefusedThenTheAccountIsAddedAndItsInboxFills()
    {
        var subject = Unique("M1");
        Send(subject);
        var data = AppHost.NewDataFolder();
        // The first connect uses a wrong password and is shown with its status; "+" reopens the
        // form for the right password; the last show comes after the inbox opens, so there are
        // exactly three pages.
        var output = AppHost.Run(data, "wait 2", "click S0696", "click SettingsDirectory/S1233", "click S1177", "click +", "click Google",
            "type AddAccountEmailEntry " + Bob, "type AddAccountPasswordEntry wrong-pass", "click AddAccountConnectButton", "wait 16", "show",
            "click +", "type AddAccountEmailEntry " + Bob, "type AddAccountPasswordEntry bob-app-pass", "click AddAccountConnectButton", "wait 8", "show",
            "click S1233", "wait 3", "show");
        var shows = Shows(output);
        Assert.Contains("#AccountConnectionStatus \"S1042\"", shows[0]);
        Assert.DoesNotContain("#AccountConnectionStatus", shows[1]);
        // Looks only past the accounts list marker, so the address counts only as a list entry and
        // not elsewhere on the page.
        Assert.Contains("Label \"" + Bob + "\"", shows[1].Split("#AccountsList")[1]);
        Assert.Contains(subject, shows[2]);
        Assert.Contains("mail.account.connect", AppHost.ErrorLog(data));
    }

    [Fact]
    public void M3_MessageDeliveredWhileTheAppRunsAppearsWithoutAClick()
    {
        var subject = Unique("M3");
        var data = AppHost.NewDataFolder();
        // AddBob alone waits 13 seconds (2 + 8 + 3), so a send after 24 seconds lands inside the
        // final "wait 20" while the inbox is open.
        var sender = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(24)); Send(subject); });
        var output = Run(data, AddBob, ["wait 20", "show"]);
        // Waiting here rethrows a failed send instead of letting it pass unnoticed.
        sender.Wait();
        Assert.Contains("Label \"" + subject + "\"", Shows(output)[^1]);
    }

    /// <summary>Opens a new server folder of bob's in the running host, runs the commands, then appends a message there.</summary>
    private static (string Folder, string Subject, string Output) DeliverToOpenFolder(CloudHost host, string prefix, params string[] commands)
    {
        string folder = Unique(prefix), subject = Unique(prefix);
        MailBrowseTests.Append(folder);
        // The folder exists before the app opens it, and the message is appended only after the
        // commands ran, so it reaches a folder the app already shows.
        var output = host.Run([.. MailErrorPathTests.OpenFolder(folder), .. commands]);
        MailBrowseTests.Append(folder, (Ann, subject, MessageFlags.None, null));
        return (folder, subject, output);
    }

    [Fact]
    public void M3_S1_S6_TheTrayIconShowsTheHiddenWindowWithTheMailThatCameMeanwhileAndBehindThePin()
    {
        using var host = new CloudHost(AppHost.NewDataFolder());
        // "close" only hides the window; the returned text must end with the host's hidden notice.
        var (folder, subject, hidden) = DeliverToOpenFolder(host, "M3tray", "close");
        var shown = host.Run("tray", "wait 20 " + subject, "show");
        MailBrowseTests.Drop(folder);
        // Sets PIN 123456 and waits for S0711 before hiding again, so the next tray click has to
        // land on the unlock page.
        var locked = host.Run("click S0696", "click SettingsDirectory/S0149", "toggle S0494", "type S0890 123456", "type S1126 123456", "click S1491",
            "wait 20 S0711", "close", "tray", "show");
        Assert.EndsWith("window hidden, the app keeps running\n", hidden);
        Assert.StartsWith("window shown", shown);
        Assert.Contains("Label \"" + subject + "\"", LastShow(shown));
        Assert.Contains("window shown\nwindow: PinUnlockPage", locked);
    }

    [Fact]
    public void M3_PullToRefreshListsMailOfAFolderIdleDoesNotWatch()
    {
        using var host = new CloudHost(AppHost.NewDataFolder());
        // No extra commands: the message arrives after the folder is open, and only the pull on
        // the list brings it in.
        var (folder, subject, _) = DeliverToOpenFolder(host, "M3pull");
        var output = host.Run("pull InboxCollection", "wait 20 " + subject, "show");
        MailBrowseTests.Drop(folder);
        Assert.Contains("Label \"" + subject + "\"", LastShow(output));
    }

    [Fact]
    public void M5_HtmlBodyIsSanitisedReadOnTheServerLinksGoToTheLauncherAndTheBackgroundChanges()
    {
        var subject = Unique("M5");
        Send(subject, $"<p>Hi <a href=\"https://example.org/{subject}\">open</a></p><script>alert(1)</script>");
        var data = AppHost.NewDataFolder();
        // shows[^2] is the opened message; clicking the link and changing the background come
        // before the last show.
        var output = Run(data, AddBob, ["click " + subject, "wait 10", "show", "click example.org/" + subject, "click BodyBackgroundLabel", "click S1554", "show"]);
        var shows = Shows(output);
        Assert.Contains("#HtmlBodyView", shows[^2]);
        Assert.DoesNotContain("<script", shows[^2]);
        Assert.Contains($"open: https://example.org/{subject}", output);
        Assert.Contains("background: #141C23", shows[^1]);
        // Opening the message in the app must have set Seen on the server itself.
        Assert.True(Find(subject)["INBOX"].HasFlag(MessageFlags.Seen));
    }

    [Fact]
    public void M10_ZipIsDownloadedAndSavedThroughTheSavePicker()
    {
        var subject = Unique("M10");
        var content = System.Text.Encoding.UTF8.GetBytes("zip " + subject);
        Send(subject, null, (subject + ".zip", content));
        var data = AppHost.NewDataFolder();
        var target = Path.Combine(data, "saved", subject + ".zip");
        // The target lies inside the data folder under "saved"; the last show is the download
        // page, taken before the file command and the S1491 click.
        var output = Run(data, AddBob, ["click " + subject, "wait 4", "click " + subject + ".zip", "wait 4", "show", "file " + target, "click S1491", "wait 1"]);
        var shown = Shows(output)[^1];
        Assert.Contains("AttachmentDownloadPage", shown);
        Assert.Contains("#StatusLabel \"S1637\"", shown);
        Assert.Contains("[progress 1]", shown);
        Assert.Equal(content, File.ReadAllBytes(target));
    }

    [Fact]
    public void M11_FlagIsKeptOnTheServerAndClearedAgain()
    {
        var subject = Unique("M11");
        Send(subject);
        var data = AppHost.NewDataFolder();
        var output = Run(data, AddBob, ["click " + subject + "/_hitTarget", "wait 10", "show"]);
        // Keeps the text between the last "Grid [tap]" before the subject and the subject, which
        // is the row of this message, so a flag view in another row does not count.
        Assert.Contains("MailFlagView \"S1453\"", Shows(output)[^1].Split(subject)[0].Split("Grid [tap]")[^1]);
        Assert.True(Find(subject)["INBOX"].HasFlag(MessageFlags.Flagged));
        // A second host run on the same data folder taps the flag again, and the server must lose
        // it.
        Run(data, ["wait 3", "click S1233", "wait 3", "click " + subject + "/_hitTarget", "wait 10"]);
        Assert.False(Find(subject)["INBOX"].HasFlag(MessageFlags.Flagged));
    }

    [Fact]
    public void M12_DeleteWithSenderFilterCreateFolderAndSpam()
    {
        string deleted = Unique("M12d"), spam = Unique("M12s"), folder = Unique("Bills");
        Send(deleted);
        Send(spam);
        var data = AppHost.NewDataFolder();
        var output = Run(data, AddBob, [
            "click " + deleted, "wait 3", "click MessageSettingsButton", "click S1572", "click MailFilterOption", "click S1572", "wait 3",
            "click " + spam, "wait 3", "click MessageSettingsButton", "click S1480", "type Entry " + folder, "click S1476", "wait 20 S1048", "show",
            "click S0463", "click MessageSettingsButton", "click S1082", "click S1082", "wait 8", "show"]);
        var shows = Shows(output);
        Assert.Contains("Label \"S1048\"", shows[^2]);
        Assert.DoesNotContain(deleted, shows[^1]);
        Assert.DoesNotContain(spam, shows[^1]);
        // Keys equal to just Trash means the message left INBOX rather than being copied.
        Assert.Equal(["Trash"], Find(deleted).Keys);
        Assert.Equal(["Spam"], Find(spam).Keys);
        Assert.True(FolderExists(folder));
    }

    [Fact]
    public void M2_AccountSettingsShowTheCleanupEstimateAndRemovingTheAccountClearsItsMail()
    {
        var subject = Unique("M2");
        Send(subject);
        var data = AppHost.NewDataFolder();
        var output = Run(data, AddBob, ["click S0696", "click SettingsDirectory/S1233", "click S1177", "click AccountsList/Label", "wait 30 S1377", "show",
            "toggle DownloadBodiesSwitch", "click _settingsBack", "click AccountsList/" + Bob, "click S1572", "wait 30 #EmptyAccountsState", "show", "click S1233", "wait 4", "show"]);
        var shows = Shows(output);
        // shows[0] is the account settings page once S1377 appeared, before the download switch is
        // toggled.
        Assert.Contains("#CleanupDescriptionLabel \"S1377\"", shows[0]);
        Assert.Contains("#ClearHistoryButton \"S1572\" [disabled]", shows[0]);
        Assert.Contains("#DownloadAllSwitch [off]", shows[0]);
        // Narrows to the list between its marker and the "+" button so only listed accounts are
        // checked.
        Assert.DoesNotContain(Bob, shows[1].Split("#AccountsList")[1].Split("Button \"+\"")[0]);
        Assert.DoesNotContain(subject, shows[2]);
    }

    [Fact]
    public void M14_BannerMarksTheWholeFolderReadOnTheServer()
    {
        var subject = Unique("M14");
        Send(subject);
        var data = AppHost.NewDataFolder();
        var output = Run(data, AddBob, ["click MarkAllReadBanner", "show", "click S1323", "wait 12", "show"]);
        var shows = Shows(output);
        Assert.Contains("Label \"S1325\"", shows[0]);
        Assert.DoesNotContain("#MarkAllReadBanner", shows[1]);
        Assert.True(Find(subject)["INBOX"].HasFlag(MessageFlags.Seen));
    }

    [Fact]
    public void M14_ALocalFolderWithASubjectRuleMarksOnlyItsOwnMessageInEachAccount()
    {
        string folder = Unique("News"), matching = Unique("M14rule"), other = Unique("M14other");
        // Both INBOXes get their message under the same UID, so marking by UID without the account
        // would also hit bob's message, which 344 requires to stay without flags.
        AppendUnderOneUid(("eve@mail.ru", matching), (Bob, other));
        var output = Run(AppHost.NewDataFolder(), AddBob, ["click S0696", "click SettingsDirectory/S1233", "click S1177", "click +", "click Mail.ru",
            "type AddAccountEmailEntry eve@mail.ru", "type AddAccountPasswordEntry eve-app-pass", "click AddAccountConnectButton", "wait 10",
            "click S1233", "wait 1", "click ThinIconView:1", "click S1061", "wait 1", "click S1480", "type Entry " + folder, "click S1476", "wait 1",
            "click +", "type RuleSubjectEntry " + matching, "click SaveMailRuleButton", "wait 2", "click S1233", "wait 1", "click ThinIconView:1", "click " + folder, "wait 2",
            "show", "click MarkAllReadBanner", "click S1323", "wait 12"]);
        // Shows(output)[0] is the local folder before the banner is used; it must list only the
        // message the subject rule matched.
        Assert.Contains("Label \"" + matching + "\"", Shows(output)[0]);
        Assert.True(Find(matching, "eve@mail.ru")["INBOX"].HasFlag(MessageFlags.Seen));
        Assert.Equal(MessageFlags.None, Find(other)["INBOX"]);
    }

    [Fact]
    public void M19_CacheLimitsAreCheckedAndSaved()
    {
        // Three saves: 49 MB with 5000 messages, then 200 MB with 50, then 200 MB kept with 5000
        // again; each gives its own status.
        var output = AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S0696", "click SettingsDirectory/S1233",
            "type CacheMaximumMegabytesEntry 49", "type CacheMaximumMessagesEntry 5000", "click S0392", "show",
            "type CacheMaximumMegabytesEntry 200", "type CacheMaximumMessagesEntry 50", "click S0392", "show",
            "type CacheMaximumMessagesEntry 5000", "click S0392", "wait 2", "show");
        var shows = Shows(output);
        Assert.Contains("#CacheSettingsStatusLabel \"S1615\"", shows[0]);
        Assert.Contains("#CacheSettingsStatusLabel \"S1613\"", shows[1]);
        Assert.Contains("#CacheSettingsStatusLabel \"S0935\"", shows[2]);
    }
}
