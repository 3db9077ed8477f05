/*
 * Runs mail jobs end to end. Each test drives the app host with command arrays, then checks window
 * snapshots and, through MailServer helpers, where messages landed on the server. Run flattens
 * several arrays into one command list, so shared pieces such as AddBob, Compose or a selection
 * list sit between test-specific steps. Shows cuts the output into one snapshot per "show". Tests
 * needing the cloud take their data folder from CloudHost.SignedIn. Subjects come from Unique, and
 * the keys Find returns are compared against INBOX and Sent.
 */
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>Mail jobs M6–M18 (compose, drafts, search, bulk, antivirus, rules, notifications, translation) through the host.</summary>
public class MailComposeJobTests
{
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    /// <summary>
    /// Concatenates the parts in order; Run(data, ["a"], ["b", "c"]) passes a, b and c.
    /// </summary>
    private static string Run(string data, params string[][] parts) => AppHost.Run(data, parts.SelectMany(p => p).ToArray());

    private static readonly string[] Compose = ["click ThinIconView:6", "wait 2"];

    [Fact]
    public void M7_MessageWithAnAttachmentIsSentToTheInboxAndKeptInSent()
    {
        var subject = Unique("M7");
        var data = AppHost.NewDataFolder();
        var file = Path.Combine(data, "report.bin");
        // 1 << 20 gives a 1,048,576-byte file of zeros to attach.
        File.WriteAllBytes(file, new byte[1 << 20]);
        // The first send has no recipient and the second an address with a double dot. Those
        // snapshots and the final one are read from the end with ^3, ^2 and ^1, so snapshots
        // printed earlier in the run do not shift them.
        var output = Run(data, AddBob, Compose, ["click S1010", "wait 1", "show", "click S0463", "type ToEntry bob@example..org", "click S1010", "wait 1", "show",
            "click S0463", "type ToEntry " + Bob, "type SubjectEntry " + subject, "type BodyEditor Hello", "file " + file, "click S1268", "click S1010", "wait 8", "show"]);
        var shows = Shows(output);
        Assert.Contains("S1609", shows[^3]);
        Assert.Contains("S1285", shows[^2]);
        Assert.Contains("Label \"S1109\"", shows[^1]);
        Assert.Contains("#SendProgressLabel \"S1020\"", shows[^1]);
        var found = Find(subject);
        Assert.Contains("INBOX", found.Keys);
        Assert.Contains("Sent", found.Keys);
    }

    [Fact]
    public void M8_ReplyAddressesTheSenderWithReAndQuoteAndForwardKeepsFwdSubject()
    {
        var plan = Unique("Plan");
        var forward = "Fwd: " + Unique("X");
        Send(plan);
        // The forwarded message carries a notes.txt attachment, which is later checked in the Sent
        // copy.
        Send(forward, null, ("notes.txt", "Notes"u8.ToArray()));
        var reply = Shows(Run(AppHost.NewDataFolder(), AddBob, ["click " + plan, "wait 4", "click MessageActionsButton", "click S0960", "wait 3", "show"]))[^1];
        Assert.Contains("#ToEntry \"" + Ann + "\"", reply);
        Assert.Contains("#SubjectEntry \"Re: " + plan + "\"", reply);
        // The quoted preview joins sender and subject with " · " and puts the original body on the
        // next line.
        Assert.Contains("#OriginalPreviewLabel \"" + Ann + " · " + plan + "\\nBody of " + plan, reply);
        var output = Run(AppHost.NewDataFolder(), AddBob, ["click " + forward, "wait 4", "click MessageActionsButton", "click S1090", "wait 3", "show",
            "type ToEntry " + Bob, "type BodyEditor See below", "click S1010", "wait 8", "click S0463", "wait 2", "show"]);
        // The forward must be found in both INBOX and Sent, and the Sent copy must hold only
        // notes.txt.
        Assert.Contains("#SubjectEntry \"" + forward + "\"", Shows(output)[^2]);
        Assert.Contains("MessageDetailView #DesktopMessageDetail\n", Shows(output)[^1]);
        Assert.Equal(2, Find(forward).Count(f => f.Key is "INBOX" or "Sent"));
        Assert.Equal(["notes.txt"], Attachments(forward, "Sent"));
    }

    [Fact]
    public void M8_ReplyToRecipientsSeparatedBySemicolonIsDelivered()
    {
        var plan = Unique("Plan");
        Send(plan);
        // The recipients are typed with a semicolon between Ann and Bob. Order sorts the folder
        // names, so the check reads INBOX before Sent.
        Run(AppHost.NewDataFolder(), AddBob, ["click " + plan, "wait 4", "click MessageActionsButton", "click S0960", "wait 3", "type ToEntry " + Ann + "; " + Bob, "click S1010", "wait 8"]);
        Assert.Equal(["INBOX", "Sent"], Find("Re: " + plan).Keys.Order());
    }

    [Fact]
    public void M9_DraftIsSavedWithItsAttachmentReopenedAndDiscarded()
    {
        var subject = Unique("M9");
        var data = AppHost.NewDataFolder();
        var file = Path.Combine(data, "notes.txt");
        File.WriteAllText(file, subject);
        // This list runs three times, each ending in a snapshot: before any draft exists, after
        // saving, and after discarding. The reopened draft adds one more snapshot in between.
        string[] drafts = ["click ThinIconView:1", "click S1674", "wait 1", "show"];
        var output = Run(data, AddBob, drafts, ["click S0463"], Compose, ["type SubjectEntry " + subject, "type ToEntry " + Bob, "file " + file, "click S1268", "wait 1",
            "click ThinIconView:1", "click S1491", "wait 2"], drafts, ["click 1. " + subject, "wait 2", "show", "click ThinIconView:1", "click S0725", "wait 2"], drafts);
        var shows = Shows(output);
        Assert.Contains("Label \"S1508\"", shows[0]);
        Assert.Contains("Button \"1. " + subject + "\"", shows[1]);
        Assert.Contains("#SubjectEntry \"" + subject + "\"", shows[2]);
        Assert.Contains("#ToEntry \"" + Bob + "\"", shows[2]);
        Assert.Contains("Label \"notes.txt\"", shows[2]);
        Assert.Contains("Label \"S1508\"", shows[3]);
        // The first directory named outgoing-attachments anywhere under the data folder must have
        // no subdirectories left after the discard. If no such directory exists, [0] throws.
        Assert.Empty(Directory.GetDirectories(Directory.GetDirectories(data, "outgoing-attachments", SearchOption.AllDirectories)[0]));
    }

    [Fact]
    public void M18_SendersModeListsAValidAddressAndRefusesDisplayNamesAndDuplicates()
    {
        // Three entries are tried in turn. A display-name form must be refused with S0205 while
        // the list stays empty. A bare address must be added. The same address in capitals must
        // then be refused with S1691.
        var output = AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S0696", "click SettingsDirectory/S1559", "wait 2", "click NotificationSelectorAnchor", "click Senders", "wait 1",
            "type NotificationSenderEntry Boss <boss@example.org>", "click +", "show", "type NotificationSenderEntry boss@example.org", "click +", "show",
            "type NotificationSenderEntry BOSS@example.org", "click +", "show");
        // Each snapshot is cut to the text after #NotificationSendersSection, so the checks see
        // only that section.
        var shows = Shows(output).Select(s => s.Split("#NotificationSendersSection")[1]).ToArray();
        Assert.Contains("#NotificationSenderStatus \"S0205\"", shows[0]);
        Assert.Contains("#EmptyNotificationSendersLabel", shows[0]);
        Assert.Contains("Label \"boss@example.org\"", shows[1]);
        Assert.DoesNotContain("#EmptyNotificationSendersLabel", shows[1]);
        Assert.Contains("#NotificationSenderStatus \"S1691\"", shows[2]);
    }

    [Fact]
    public void M17_SenderRuleFolderIsListedWithACountAndShowsThatSendersMail()
    {
        var subject = Unique("M17");
        var folder = Unique("Bank");
        Send(subject);
        // A local folder named by Unique gets a rule for Ann's address. The snapshot after saving
        // must show the rule folder with a delete icon in its address list.
        var output = Run(AppHost.NewDataFolder(), AddBob, ["click ThinIconView:1", "click S1061", "wait 1", "click S1480", "type Entry " + folder, "click S1476", "wait 1",
            "click +", "type RuleSenderEntry " + Ann, "click SaveMailRuleButton", "wait 2", "show", "click S1233", "wait 1", "click ThinIconView:1", "show", "click " + folder, "wait 2", "show"]);
        var shows = Shows(output);
        Assert.Contains("#ManagedRuleFolderNameLabel \"" + folder + "\"", shows[0]);
        Assert.Contains("ThinIconView [icon Delete, tap]", shows[0].Split("#ManagedRuleAddressesList")[1]);
        // The pattern requires the folder's count label to begin with a digit from 1 to 9, so a
        // zero count fails.
        Assert.Matches("Label \"" + folder + "\"\\s+Label \"[1-9]", shows[1].Split("#LocalFoldersList")[1]);
        Assert.Contains("#CurrentFolderTitleLabel \"" + folder + "\"", shows[2]);
        Assert.Contains("Label \"" + subject + "\"", shows[2]);
    }

    [Fact]
    public void M15_SelectedMessagesAreExportedToAZipDeletedAndRestoredByUndoThenMoved()
    {
        string a = Unique("M15a"), b = Unique("M15b"), folder = Unique("Keep");
        Send(a);
        Send(b);
        var data = AppHost.NewDataFolder();
        var zip = Path.Combine(data, "export.zip");
        // Both rows are chosen by their avatars. The list is inserted again before each later bulk
        // action.
        string[] select = ["click " + a + "/MailSelectionAvatar", "click " + b + "/MailSelectionAvatar"];
        // Order of jobs: export to the zip and cancel, then delete and show, undo and show, make
        // the folder, and finally move the messages and open that folder. shows[2] is therefore
        // the folder view.
        var shows = Shows(Run(data, AddBob, select, ["file " + zip, "click S1502", "wait 4", "click _bulkCancel"], select,
            ["click S1598", "click S0168", "wait 2", "show", "click S0230", "wait 6", "show"],
            ["click ThinIconView:1", "click S1061", "wait 1", "click S1480", "type Entry " + folder, "click S1476", "wait 1", "click S1233", "wait 2"], select,
            ["click S1088", "wait 2", "click S0616", "click " + folder, "click S1086", "wait 4", "click ThinIconView:1", "click " + folder, "wait 2", "show"]));
        Assert.Contains("#CurrentFolderTitleLabel \"" + folder + "\"", shows[2]);
        Assert.Contains("Label \"" + a + "\"", shows[2]);
        Assert.Contains("Label \"" + b + "\"", shows[2]);
        Assert.Contains("#_bulkStatus \"S0921\"", shows[0]);
        Assert.Contains("#_bulkUndo \"S0230\"", shows[0]);
        Assert.DoesNotContain("Label \"" + a + "\"", shows[0]);
        Assert.Contains("#_bulkStatus \"S0232\"", shows[1]);
        Assert.Contains("Label \"" + a + "\"", shows[1]);
        // After delete, undo and move, the server still reports each subject only in INBOX.
        Assert.Equal(["INBOX"], Find(a).Keys);
        Assert.Equal(["INBOX"], Find(b).Keys);
        // The zip must hold exactly two entries, one carrying each message's Subject header.
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        var texts = archive.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()).ToArray();
        Assert.Equal(2, texts.Length);
        Assert.Contains(texts, t => t.Contains("Subject: " + a));
        Assert.Contains(texts, t => t.Contains("Subject: " + b));
    }

    [Fact]
    public void M16_ManualScanIsCleanAutomaticScanFlagsEicarAndOpeningItAsksFirst()
    {
        // When signed out, choosing AntivirusModeAll shows AntivirusSignIn, and the mode stays
        // AntivirusModeDisabled.
        var signedOut = Shows(AppHost.Run(AppHost.NewDataFolder(), "wait 2", "click S0696", "click SettingsDirectory/S1233", "wait 1", "click MailAntivirusValueAnchor", "click AntivirusModeAll", "wait 1", "show"))[^1];
        Assert.Contains("Label \"AntivirusSignIn\"", signedOut);
        Assert.Contains("#MailAntivirusValue \"AntivirusModeDisabled\"", signedOut);
        string clean = Unique("M16"), eicar = Unique("M16v");
        Send(clean);
        var data = CloudHost.SignedIn();
        var output = Run(data, AddBob, ["click S0696", "click SettingsDirectory/S1233", "wait 1", "click MailAntivirusValueAnchor", "click AntivirusModeSuspicious",
            "click S1233", "wait 2", "click " + clean + "/MailSelectionAvatar", "click AntivirusTitle", "wait 30 AntivirusCleanTooltip", "show"]);
        // The snapshot is cut before the subject and after the last "Grid [tap]" ahead of it,
        // isolating the row that holds the subject, where the clean tooltip must sit.
        Assert.Contains("ThinIconView \"AntivirusCleanTooltip\" [icon ShieldBug]", Shows(output)[^1].Split(clean)[0].Split("Grid [tap]")[^1]);
        // The attachment carries the standard EICAR antivirus test string; the verbatim literal
        // keeps its backslash as written.
        Send(eicar, null, ("eicar.com", System.Text.Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*")));
        // The second run reuses the data folder and adds no account, relying on the account and
        // mode saved by the first run.
        var shows = Shows(Run(data, ["wait 2", "click S1233", "wait 60 " + eicar, "wait 8", "show", "click " + eicar, "wait 1", "show", "click S0994", "wait 1", "show",
            "click " + eicar, "click AntivirusThreatOpenConfirm", "wait 4", "show"]));
        Assert.Contains("ThinIconView \"AntivirusThreatTooltip\" [icon ShieldBug]", shows[0].Split(eicar)[0].Split("Grid [tap]")[^1]);
        // Opening the flagged message first shows the warning. After S0994 the body stays hidden;
        // after AntivirusThreatOpenConfirm it shows.
        Assert.Contains("Label \"AntivirusThreatOpenWarning\"", shows[1]);
        Assert.DoesNotContain("#PlainBodyLabel", shows[2]);
        Assert.Contains("#PlainBodyLabel \"Body of " + eicar, shows[3]);
    }

    [Fact]
    public void M13_LocalSearchFindsTheMessageAndGlobalSearchAsksTheServer()
    {
        var word = Unique("invoice").Replace("-", "");
        Send("Monthly " + word);
        // Local search runs first. Then MailSearchGlobal is toggled and the search repeated, and
        // both snapshots must list the message.
        var output = Run(AppHost.NewDataFolder(), AddBob, ["wait 60 Monthly " + word, "click SearchIconLabel", "type SearchEntry " + word + "\\n", "wait 2", "show",
            "click SearchFiltersButton", "toggle MailSearchGlobal", "click SearchButton", "wait 4", "show"]);
        var shows = Shows(output);
        Assert.Contains("#SearchStatusLabel \"MailSearchFound\"", shows[0]);
        Assert.Contains("Label \"Monthly " + word + "\"", shows[0]);
        Assert.Contains("#SearchStatusLabel \"MailSearchGlobalFound\"", shows[1]);
        Assert.Contains("Label \"Monthly " + word + "\"", shows[1]);
    }

    [Fact]
    public void M6_ServerEngineTranslatesTheBodyIntoRussianWithAnOriginalTranslatedToggle()
    {
        var subject = Unique("plan");
        Send(subject);
        // Uses a signed-in data folder, picks Russian as the target and the server engine, then
        // starts translation.
        var output = Run(CloudHost.SignedIn(), AddBob, ["click " + subject, "wait 4", "click MessageTranslationButton", "wait 1", "click TranslationTargetAnchor",
            "click TranslationSelectOptions/TranslationRussian", "click TranslationEngineAnchor", "click TranslationServer", "wait 1", "click TranslationStartButton", "wait 5", "show"]);
        var shown = Shows(output)[^1];
        // The language button must name the chosen language, and the body label must begin with
        // the Cyrillic text in the assertion.
        Assert.Contains("#TranslatedLanguageButton \"TranslationRussian\"", shown);
        Assert.Contains("#PlainBodyLabel \"Бодй оф план-", shown);
    }
}
