using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace VelriLia.Tests;

/// <summary>The local dovecot/postfix as another mail client sees them: sends test mail and reads flags.</summary>
internal static class MailServer
{
    public const string Bob = "bob@gmail.com", Ann = "ann@yandex.ru";

    /// <summary>Commands that add bob's Gmail account through the add-account form.</summary>
    public static readonly string[] AddBob = ["wait 2", "click S0696", "click SettingsDirectory/S1233", "click S1177", "click +", "click Google",
        "type AddAccountEmailEntry " + Bob, "type AddAccountPasswordEntry bob-app-pass", "click AddAccountConnectButton", "wait 8", "click S1233", "wait 3"];

    public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Sends a message from ann to bob; parts are (file name, bytes) attachments.</summary>
    public static void Send(string subject, string? html = null, params (string Name, byte[] Data)[] files)
    {
        var body = new BodyBuilder { TextBody = html is null ? "Body of " + subject : null, HtmlBody = html };
        foreach (var (name, data) in files) body.Attachments.Add(name, data);
        var message = new MimeMessage { Subject = subject, Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse(Ann));
        message.To.Add(MailboxAddress.Parse(Bob));
        using var smtp = new SmtpClient { CheckCertificateRevocation = false };
        smtp.Connect("smtp.yandex.ru", 465, true);
        smtp.Authenticate(Ann, "ann-app-pass");
        smtp.Send(message);
        smtp.Disconnect(true);
    }

    /// <summary>A signed-in IMAP session of a test user on the local dovecot.</summary>
    private static ImapClient Connect(string user)
    {
        var imap = new ImapClient { CheckCertificateRevocation = false };
        imap.Connect("imap." + user.Split('@')[1], 993, true);
        imap.Authenticate(user, user.Split('@')[0] + "-app-pass");
        return imap;
    }

    /// <summary>The folders of bob's (or another user's) mailbox that hold a message with this subject, with its flags there.</summary>
    public static Dictionary<string, MessageFlags> Find(string subject, string user = Bob)
    {
        using var imap = Connect(user);
        var found = new Dictionary<string, MessageFlags>();
        foreach (var folder in imap.GetFolders(imap.PersonalNamespaces[0]))
        {
            folder.Open(FolderAccess.ReadOnly);
            var uids = folder.Search(SearchQuery.SubjectContains(subject));
            if (uids.Count > 0) found[folder.FullName] = folder.Fetch(uids, MessageSummaryItems.Flags)[0].Flags ?? MessageFlags.None;
        }
        return found;
    }

    /// <summary>The attachments' file names of the message with this subject in one of bob's folders.</summary>
    public static string[] Attachments(string subject, string folderName)
    {
        using var imap = new ImapClient { CheckCertificateRevocation = false };
        imap.Connect("imap.gmail.com", 993, true);
        imap.Authenticate(Bob, "bob-app-pass");
        var folder = imap.GetFolder(folderName);
        folder.Open(FolderAccess.ReadOnly);
        return folder.GetMessage(folder.Search(SearchQuery.SubjectContains(subject))[0]).Attachments.Select(a => a.ContentDisposition.FileName).ToArray();
    }

    /// <summary>Appends one unread message to the INBOX of each (user, subject), all under one UID: an INBOX that lags gets read messages first.</summary>
    public static void AppendUnderOneUid(params (string User, string Subject)[] messages)
    {
        var clients = messages.Select(m => Connect(m.User)).ToArray();
        var boxes = clients.Select(c => c.Inbox).ToArray();
        MimeMessage Message(string subject)
        {
            var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "Body of " + subject } };
            message.From.Add(MailboxAddress.Parse("news@shop.example"));
            return message;
        }
        for (var round = 0; round < 5; round++)
        {
            foreach (var box in boxes) box.Open(FolderAccess.ReadWrite);
            var top = boxes.Max(b => b.UidNext!.Value.Id);
            foreach (var box in boxes) for (var uid = box.UidNext!.Value.Id; uid < top; uid++) box.Append(Message("filler"), MessageFlags.Seen);
            var uids = boxes.Select((b, i) => b.Append(Message(messages[i].Subject), MessageFlags.None)!.Value).ToArray();
            if (uids.All(u => u.Id == uids[0].Id))
            {
                // The fillers go again (their UIDs stay used), so the INBOX other tests sync keeps its seeded mail in view.
                foreach (var box in boxes) { box.AddFlags(box.Search(SearchQuery.SubjectContains("filler")), MessageFlags.Deleted, true); box.Expunge(); }
                foreach (var imap in clients) imap.Dispose();
                return;
            }
            for (var i = 0; i < boxes.Length; i++) boxes[i].AddFlags(uids[i], MessageFlags.Seen, true);
        }
        throw new InvalidOperationException("The INBOXes took no common UID.");
    }

    public static bool FolderExists(string name)
    {
        using var imap = new ImapClient { CheckCertificateRevocation = false };
        imap.Connect("imap.gmail.com", 993, true);
        imap.Authenticate(Bob, "bob-app-pass");
        return imap.GetFolders(imap.PersonalNamespaces[0]).Any(f => f.FullName == name);
    }

    /// <summary>The part of a host output after the last `show`, from the given line on.</summary>
    public static string LastShow(string output) => output[output.LastIndexOf("window: ", StringComparison.Ordinal)..];
}
