/*
 * Exercises the mail list and remote-content handling against bob's IMAP mailbox. Helpers seed or
 * remove folders and messages over MailKit, then the app host runs scripted commands and the test
 * reads the window snapshots. Connect opens an authenticated session, which Append and Drop each
 * open and dispose per call. List cuts the message list out of a snapshot and Rows counts its
 * MailFlagView entries, so row counts refer only to that part of the screen. Folder and subject
 * names come from Unique, and M4 drops its folder again once the run is done.
 */
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using static VelriLia.Tests.MailServer;

namespace VelriLia.Tests;

/// <summary>M4 (folders and the arranged list) and M19 (remote content) through the host, on bob's Gmail mailbox.</summary>
public class MailBrowseTests
{
    private static string[] Shows(string output) => output.Split("window: ").Skip(1).ToArray();

    /// <summary>
    /// Returns the text between #InboxCollection and the next #MailNavigationGrid. If the first
    /// marker is missing, indexing [1] throws and fails the test.
    /// </summary>
    private static string List(string show) => show.Split("#InboxCollection")[1].Split("#MailNavigationGrid")[0];

    private static int Rows(string show) => System.Text.RegularExpressions.Regex.Matches(List(show), "MailFlagView").Count;

    private static ImapClient Connect()
    {
        // Certificate revocation checking is turned off, then the client connects on port 993 with
        // SSL from the start.
        var imap = new ImapClient { CheckCertificateRevocation = false };
        imap.Connect("imap.gmail.com", 993, true);
        imap.Authenticate(Bob, "bob-app-pass");
        return imap;
    }

    /// <summary>Appends messages to a folder of bob's mailbox (made when missing), an attachment to those that name a file.</summary>
    internal static void Append(string folder, params (string From, string Subject, MessageFlags Flags, string? File)[] messages)
    {
        using var imap = Connect();
        // Folders are looked up and created under the first personal namespace. Create's second
        // argument makes the new folder able to hold messages.
        var root = imap.GetFolder(imap.PersonalNamespaces[0]);
        var target = root.GetSubfolders().FirstOrDefault(f => f.Name == folder) ?? root.Create(folder, true)!;
        // Dates start one minute per message before now and each message adds a minute. With three
        // messages they carry now−2, now−1 and now, in array order.
        var date = DateTimeOffset.Now.AddMinutes(-messages.Length);
        foreach (var (from, subject, flags, file) in messages)
        {
            var body = new BodyBuilder { TextBody = "Body of " + subject };
            // Names ending in .bin get 20 << 20 = 20,971,520 zero bytes; any other name gets the
            // four bytes of "data".
            if (file is not null) body.Attachments.Add(file, file.EndsWith(".bin") ? new byte[20 << 20] : "data"u8.ToArray());
            // The assignment inside the initializer advances the shared date, which the Append
            // call below also passes as the message's internal date.
            var message = new MimeMessage { Subject = subject, Date = date = date.AddMinutes(1), Body = body.ToMessageBody() };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(Bob));
            target.Append(message, flags, date);
        }
    }

    /// <summary>Removes a folder the test made from bob's mailbox, or with a subject only that message.</summary>
    internal static void Drop(string folder, string? subject = null)
    {
        using var imap = Connect();
        var target = imap.GetFolder(imap.PersonalNamespaces[0]).GetSubfolder(folder);
        // Without a subject the whole folder is deleted. Otherwise the matching messages are
        // flagged Deleted silently and expunged, and the folder stays.
        if (subject is null) { target.Delete(); return; }
        target.Open(FolderAccess.ReadWrite);
        target.AddFlags(target.Search(MailKit.Search.SearchQuery.SubjectContains(subject)), MessageFlags.Deleted, true);
        target.Expunge();
    }

    [Fact]
    public void M4_AccountsFoldersFiltersGroupingAndPaging()
    {
        string folder = Unique("M4"), sent = Unique("M4sent"), one = Unique("M4one");
        Append("Sent", (Bob, sent, MessageFlags.Seen, null));
        // Of the 33 numbered messages, the 17 even ones are seen, 05 is flagged and 07 carries
        // a.pdf. With the single message from the other sender, 16 + 1 = 17 remain unread.
        Append(folder, [.. Enumerable.Range(0, 33).Select(i => ("many@example.org", $"{folder}-{i:D2}",
            i % 2 == 0 ? MessageFlags.Seen : i == 5 ? MessageFlags.Flagged : MessageFlags.None, i == 7 ? "a.pdf" : null)), ("one@example.org", one, MessageFlags.None, null)]);
        var output = AppHost.Run(AppHost.NewDataFolder(), [.. AddBob,
            "click icon Menu", "click FolderAccountsList/CheckBox", "click icon Back", "wait 2", "show",
            "click icon Menu", "click FolderAccountsList/CheckBox", "click SentFolderRow", "wait 6", "show",
            "click icon Menu", "click ServerFoldersList/" + Bob, "wait 8", "click " + folder, "wait 12", "show",
            "scroll InboxCollection", "wait 2", "show", "click icon Mail", "wait 2", "show", "click icon Mail",
            "click icon Bell", "wait 2", "show", "click icon Bell", "click icon Attachment", "wait 2", "show", "click icon Attachment",
            "click S0696", "click SettingsDirectory/S1233", "toggle GroupSendersSwitch", "click S1233", "wait 3", "show",
            "click many@example.org", "wait 1", "show"]);
        // The folder is dropped before the assertions run, so a failing assertion does not leave
        // it in the mailbox.
        Drop(folder);
        var shows = Shows(output);
        // Expected counts: no rows with the account unchecked, 30 on the first page and all 34
        // after scrolling. The unread view shows 17 rows without 32, which is seen. The bell view
        // shows only 05 and the attachment view only 07.
        Assert.Equal(0, Rows(shows[0]));
        Assert.Contains("#CurrentFolderTitleLabel \"S1021\"", shows[1]);
        Assert.Contains(sent, List(shows[1]));
        Assert.Contains("#CurrentFolderTitleLabel \"" + folder + "\"", shows[2]);
        Assert.Equal(30, Rows(shows[2]));
        Assert.Equal(34, Rows(shows[3]));
        Assert.Equal(17, Rows(shows[4]));
        Assert.DoesNotContain(folder + "-32", List(shows[4]));
        Assert.Contains(folder + "-05", List(shows[5]));
        Assert.Equal(1, Rows(shows[5]));
        Assert.Contains(folder + "-07", List(shows[6]));
        Assert.Equal(1, Rows(shows[6]));
        // With senders grouped, two status entries show in the list and 31 stays hidden until its
        // sender's row is opened.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(List(shows[7]), "#_status").Count);
        Assert.DoesNotContain(folder + "-31", List(shows[7]));
        Assert.Contains(folder + "-31", List(shows[8]));
    }

    [Fact]
    public void M19_ExternalImagesAreAskedForAndBlockedAndTheMessageOpensOnItsOwnPage()
    {
        var subject = Unique("M19");
        // The HTML body embeds one image from a remote https address named after the subject.
        Send(subject, $"<p>Pic <img src=\"https://images.example.org/{subject}.png\"></p>");
        var output = AppHost.Run(AppHost.NewDataFolder(), [.. AddBob, "click " + subject, "wait 8", "show",
            "click S0696", "click SettingsDirectory/S1233", "toggle ExternalMailImagesSwitch", "toggle ExternalMailImagesSwitch", "show", "click S0994", "show",
            "click S1233", "wait 2", "toggle _openInWindowSwitch", "click " + subject, "wait 6", "show"]);
        var shows = Shows(output);
        // The first snapshot's content policy allows https and http images. After the switch is
        // toggled twice, PrivacyEnableTitle shows, and after S0994 the switch reads off. With
        // _openInWindowSwitch on, the message opens as a second page whose policy keeps only data:
        // and cid: images.
        Assert.Contains("img-src data: cid: https: http:;", shows[0]);
        Assert.Contains("Label \"PrivacyEnableTitle\"", shows[1]);
        Assert.Contains("#ExternalMailImagesSwitch [off]", shows[2]);
        Assert.StartsWith("AppShell (2 pages)", shows[3]);
        Assert.Contains("MessageDetailPage", shows[3]);
        Assert.Contains("img-src data: cid:;", shows[3]);
    }
}
