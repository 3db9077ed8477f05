/*
 * Performs mail actions against an account's IMAP and SMTP servers: moving, deleting and marking
 * messages, listing and creating folders, sending new messages, replies and forwards, and
 * downloading attachments into a local cache. Each public operation opens its own connection
 * through ConnectImapAsync or SendSmtpAsync, does its work and disconnects, so no client is kept
 * between calls. Most operations run inside an AccessHistory scope and call Complete only after
 * the server work has succeeded. Sending checks the Sent folder for the same Message-Id, submits
 * over SMTP, then appends a copy to Sent if none is there yet, so a retry that reuses the id does
 * not send twice.
 */
using System.Net;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace VelriLia.Services;

/// <summary>
/// Holds no instance fields; every call builds and disposes its own IMAP or SMTP client.
/// </summary>
public sealed class MailOperationService
{
    /// <summary>
    /// Moves inbox messages to Junk or Trash according to each target's Action. stillActive is
    /// asked just before each move, so a target switched off mid-run is skipped, and moved is
    /// called after each move succeeds. If a later target fails, the earlier moves stay done and
    /// have already been reported.
    /// </summary>
    public async Task ApplyFiltersAsync(
        MailProviderSettings provider, string email, string password, uint uidValidity,
        IReadOnlyList<VelriLia.Models.MailAutomationTarget> targets,
        Func<VelriLia.Models.MailAutomationTarget, Task<bool>> stillActive,
        Func<uint, Task> moved, CancellationToken token)
    {
        // IMAP never reports zero as UIDVALIDITY, so a zero value cannot match the server and the
        // call returns without connecting.
        if (targets.Count == 0 || uidValidity == 0) return;
        using var audit = AccessHistory.Begin("mail.move", email);
        using var client = await ConnectImapAsync(provider, email, password, token);
        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadWrite, token);
        // UIDs only identify the same messages while UIDVALIDITY is unchanged; on a mismatch the
        // stored UIDs could point at other messages, so the call stops before moving anything.
        if (inbox.UidValidity != uidValidity)
            throw new InvalidOperationException(L.Get("MailFilterMailboxChanged"));
        // The MOVE extension is required; without it the call throws rather than copying and
        // deleting.
        if (!client.Capabilities.HasFlag(ImapCapabilities.Move))
            throw new InvalidOperationException(L.Get("S1381"));
        foreach (var target in targets)
        {
            // Cancellation is checked between targets; moves that already happened are not undone.
            token.ThrowIfCancellationRequested();
            if (!await stillActive(target)) continue;
            // Only "spam" and "delete" map to a folder; any other action yields null and ends the
            // run at the next check.
            var destination = target.Action switch
            {
                "spam" => client.GetFolder(SpecialFolder.Junk),
                "delete" => client.GetFolder(SpecialFolder.Trash),
                _ => null
            };
            // A special folder that resolves to the inbox itself is rejected too. Throwing here
            // stops the loop with earlier targets moved, later ones untouched and the audit left
            // incomplete.
            if (destination is null || destination.FullName == inbox.FullName)
                throw new InvalidOperationException(L.Get("MailFilterDestinationMissing"));
            // The UID the destination assigns is discarded; moved receives the original inbox UID.
            _ = await inbox.MoveToAsync(new UniqueId(target.Uid), destination, token);
            await moved(target.Uid);
        }
        audit.Complete();
        await client.DisconnectAsync(true, token);
    }

    /// <summary>
    /// Returns the UID the message has in the inbox afterwards. For example, moving UID 42 out of a
    /// spam folder may return 7, the UID the inbox assigned.
    /// </summary>
    public async Task<uint> MoveToInboxAsync(
        MailProviderSettings provider, string email, string password,
        string sourceFolderId, uint uid, uint uidValidity,
        CancellationToken token = default)
    {
        using var audit = AccessHistory.Begin("mail.move", email);
        using var client = await ConnectImapAsync(provider, email, password, token);
        var source = GetFolder(client, sourceFolderId);
        await source.OpenAsync(FolderAccess.ReadWrite, token);
        // Unlike ApplyFiltersAsync, a zero UIDVALIDITY here is an error rather than a silent
        // return.
        if (uidValidity == 0 || source.UidValidity != uidValidity)
            throw new InvalidOperationException(L.Get("MailFilterMailboxChanged"));
        if (!client.Capabilities.HasFlag(ImapCapabilities.Move))
            throw new InvalidOperationException(L.Get("S1381"));
        // When the source already is the inbox nothing moves and the given uid is returned.
        // Otherwise the move yields the destination UID, which can be null when the server does
        // not report it; that null becomes the exception below, after the move has taken place.
        UniqueId? result = source.FullName == client.Inbox.FullName ? new UniqueId(uid) : await source.MoveToAsync(new UniqueId(uid), client.Inbox, token);
        audit.Complete();
        await client.DisconnectAsync(true, token);
        return result?.Id ?? throw new InvalidOperationException(L.Get("MailFilterMailboxChanged"));
    }

    /// <summary>
    /// Sets \Seen on unread messages whose UID is at most MaximumUid, optionally narrowed to chosen
    /// UIDs and to senders, so messages that arrived after the request was built stay unread.
    /// </summary>
    public async Task MarkFolderReadAsync(
        MailProviderSettings provider, string email, string password,
        string folderId, FolderReadRequest request, CancellationToken token)
    {
        // A MaximumUid of zero selects nothing, so no connection is made.
        if (request.MaximumUid == 0) return;
        using var audit = AccessHistory.Begin("mail.flags", email);
        using var client = await ConnectImapAsync(provider, email, password, token);
        var folder = GetFolder(client, folderId);
        await folder.OpenAsync(FolderAccess.ReadWrite, token);
        if (folder.UidValidity != request.UidValidity)
            throw new InvalidOperationException(L.Get("S1050"));
        // Example: unread UIDs 3, 8 and 15 with MaximumUid 10 and no SelectedUids give 3 and 8;
        // with SelectedUids [8, 20] only 8 remains.
        var uids = (await folder.SearchAsync(SearchQuery.NotSeen, token))
            .Where(uid => uid.Id <= request.MaximumUid &&
                (request.SelectedUids is null || request.SelectedUids.Contains(uid.Id))).ToList();
        // Null Senders means no sender filter, while an empty array filters out every message.
        // Addresses match case-insensitively on the whole address.
        var senders = request.Senders is null
            ? null : request.Senders.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Chunks keep each FETCH and STORE command bounded: 1,234 UIDs are processed as 500, 500
        // and 234.
        foreach (var chunk in uids.Chunk(500))
        {
            IList<UniqueId> identifiers = chunk;
            if (senders is not null)
            {
                var matches = await folder.FetchAsync(chunk, MessageSummaryItems.Envelope |
                    MessageSummaryItems.UniqueId, token);
                // Only the first From mailbox is compared; messages without an envelope or From
                // address are left unread. Distinct drops repeated UIDs from the fetch results.
                identifiers = matches
                    .Where(s => s.Envelope?.From?.Mailboxes.FirstOrDefault() is { } a &&
                        senders.Contains(a.Address))
                    .Select(s => s.UniqueId)
                    .Distinct()
                    .ToList();
            }
            // Empty chunks send no STORE; the silent flag asks the server not to echo the new
            // flags back.
            if (identifiers.Count > 0) await folder.AddFlagsAsync(identifiers, MessageFlags.Seen, true, token);
        }
        audit.Complete();
        await client.DisconnectAsync(true, token);
    }

    /// <summary>
    /// Sends a new message with plain and HTML alternatives and optional file attachments, then
    /// files a copy in Sent. Passing the messageId of an earlier attempt lets a retry detect that
    /// the message already went out.
    /// </summary>
    public async Task SendNewAsync(
        MailProviderSettings provider, string email, string appPassword,
        string recipients, string cc, string bcc, string subject, string body,
        IReadOnlyList<VelriLia.Models.OutgoingAttachment> attachments,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default,
        string? messageId = null, string? bodyHtml = null)
    {
        // A freshly generated id is not expected to be in Sent, so the duplicate check below only
        // has effect when the caller supplies an id.
        messageId = string.IsNullOrWhiteSpace(messageId) ? MimeUtils.GenerateMessageId() : messageId;
        // MessageExistsInSentAsync answers false on any non-cancellation error, so a failed lookup
        // leads to sending.
        if (await MessageExistsInSentAsync(provider, email, appPassword, messageId, cancellationToken)) return;
        var message = new MimeMessage { Date = DateTimeOffset.Now, Subject = subject.Trim(), MessageId = messageId };
        message.From.Add(MailboxAddress.Parse(email));
        // Address lists may be separated by ';' or ','; malformed addresses throw while parsing,
        // before the recipient count is checked.
        AddAddresses(message.To, recipients);
        AddAddresses(message.Cc, cc);
        AddAddresses(message.Bcc, bcc);
        // At least one recipient across To, Cc and Bcc is required.
        if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
            throw new FormatException(L.Get("S0831"));
        var content = new MultipartAlternative();
        content.Add(new TextPart("plain") { Text = body });
        // The HTML alternative is the sanitized bodyHtml when given, otherwise the plain body
        // escaped with line breaks turned into <br>.
        content.Add(new TextPart("html")
        { Text = WrapHtml(string.IsNullOrEmpty(bodyHtml) ? TextToHtml(body) : ComposeFormatting.Sanitize(bodyHtml)) });
        // Attachment streams stay open until both the SMTP send and the Sent append have written
        // the message, since MimeContent reads them when the message is serialized; the finally
        // block closes them whether sending succeeds or throws.
        var openedStreams = new List<Stream>();
        try
        {
            if (attachments.Count == 0)
                message.Body = content;
            else
            {
                // The alternative part comes first in multipart/mixed, followed by each file as a
                // Base64 attachment whose MIME type is guessed from its file name.
                var mixed = new Multipart("mixed") { content };
                foreach (var attachment in attachments)
                {
                    // A missing or unreadable file throws here; streams opened before it are still
                    // closed in finally.
                    var stream = File.OpenRead(attachment.LocalPath);
                    openedStreams.Add(stream);
                    mixed.Add(new MimePart(MimeTypes.GetMimeType(attachment.FileName))
                    {
                        Content = new MimeContent(stream),
                        ContentDisposition = new ContentDisposition("attachment"),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = attachment.FileName
                    });
                }
                message.Body = mixed;
            }
            await SendSmtpAsync(provider, email, appPassword, message, progress, cancellationToken);
            // The message has already been delivered, so a failure to file the Sent copy is logged
            // instead of rethrown; cancellation still propagates.
            try { await EnsureStoredInSentAsync(provider, email, appPassword, message, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { await ErrorLogService.LogAsync(ex, "mail.sent-copy", email, true); }
        }
        finally
        {
            foreach (var stream in openedStreams) await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Lists selectable folders under the first personal namespace only, which must exist. The
    /// catalog is saved with the raw list, before duplicates are removed and the result is sorted
    /// case-insensitively.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFoldersAsync(
        MailProviderSettings provider, string email,
        string appPassword, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var folders = new List<string>();
        await AddFoldersAsync(client.GetFolder(client.PersonalNamespaces[0]), folders, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
        MailFolderCatalog.Save(email, folders);
        return folders.Distinct(StringComparer.Ordinal).OrderBy(folder => folder, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Walks all personal namespaces, saves the catalog, recomputes which folders count as incoming
    /// and stores that set, then returns server folder ids for every listed folder except the
    /// inbox, Sent and Junk.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAdditionalFoldersAsync(
        MailProviderSettings provider, string email, string password, CancellationToken token)
    {
        // Uses the "catalog" diagnostic channel instead of the default "operation".
        using var client = await ConnectImapAsync(provider, email, password, token, "catalog");
        var names = new List<string>();
        foreach (var ns in client.PersonalNamespaces)
            await AddFoldersAsync(client.GetFolder(ns), names, token);
        MailFolderCatalog.Save(email, names);
        // These standard folders are hidden from the returned list; Drafts, Trash and the like are
        // still returned.
        var standard = new HashSet<string>(StringComparer.Ordinal) { client.Inbox.FullName };
        foreach (var special in new[] { SpecialFolder.Sent, SpecialFolder.Junk })
        {
            var folder = client.GetFolder(special);
            if (folder is not null) standard.Add(folder.FullName);
        }
        // Incoming folders exclude the standard ones plus Drafts, Trash, All and Flagged.
        var excluded = new HashSet<string>(standard, StringComparer.Ordinal);
        foreach (var special in new[] { SpecialFolder.Drafts, SpecialFolder.Trash, SpecialFolder.All, SpecialFolder.Flagged })
        {
            var folder = client.GetFolder(special);
            if (folder is not null) excluded.Add(folder.FullName);
        }
        // The attribute test also drops special-use folders that the SpecialFolder lookups did not
        // resolve. For example, an "Archive" folder flagged \All is excluded, while "Projects"
        // with no such attribute counts as incoming.
        var incoming = names.Where(name => !excluded.Contains(name))
            .Where(name => (client.GetFolder(name).Attributes & (FolderAttributes.All | FolderAttributes.Drafts |
                FolderAttributes.Flagged | FolderAttributes.Junk | FolderAttributes.Sent | FolderAttributes.Trash)) == 0)
            .Select(name => Models.MailFolderIds.Server(email, name)).ToArray();
        // The in-memory incoming set is replaced first, and then its snapshot is serialized to
        // JSON under the profile key.
        Models.MailFolderIds.SetIncomingFolders(email, incoming);
        ProfileStorage.Set("mail.incoming-folders.v1", System.Text.Json.JsonSerializer.Serialize(
            Models.MailFolderIds.IncomingSnapshot()));
        await client.DisconnectAsync(true, token);
        // The returned list is sorted with a culture-sensitive, case-sensitive comparer, unlike
        // the case-insensitive order of GetFoldersAsync.
        return names.Where(name => !standard.Contains(name)).Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.CurrentCulture)
            .Select(name => Models.MailFolderIds.Server(email, name)).ToList();
    }

    /// <summary>
    /// Creates the folder under the first personal namespace as one that can hold messages, then
    /// drops the cached catalog so the next listing rebuilds it.
    /// </summary>
    public async Task CreateFolderAsync(
        MailProviderSettings provider, string email, string appPassword, string folderName,
        CancellationToken cancellationToken = default)
    {
        using var client = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(folderName.Trim(), true, cancellationToken);
        MailFolderCatalog.Remove(email);
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Searches by UID in a read-only session, so no flags change; a UID that has been moved or
    /// expunged yields false.
    /// </summary>
    public async Task<bool> MessageExistsAsync(
        MailProviderSettings provider, string email,
        string appPassword, string folderId, uint remoteUid,
        CancellationToken cancellationToken = default)
    {
        using var client = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var folder = GetFolder(client, folderId);
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
        var matches = await folder.SearchAsync(SearchQuery.Uids([new(remoteUid)]), cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
        return matches.Count > 0;
    }

    /// <summary>
    /// Moves one message to a folder named by its full path. UIDVALIDITY is not checked, so
    /// remoteUid must be current for the source folder.
    /// </summary>
    public async Task MoveAsync(
        MailProviderSettings provider, string email,
        string appPassword, string sourceFolderId, uint remoteUid,
        string destinationFullName, CancellationToken cancellationToken = default)
    {
        using var audit = AccessHistory.Begin("mail.move", email);
        using var client = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var source = GetFolder(client, sourceFolderId);
        var destination = client.GetFolder(destinationFullName);
        await source.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        await source.MoveToAsync(new UniqueId(remoteUid), destination, cancellationToken);
        audit.Complete();
        await client.DisconnectAsync(true, cancellationToken);
    }

    public async Task MoveToSpamAsync(
        MailProviderSettings provider, string email,
        string appPassword, string sourceFolderId, uint remoteUid,
        CancellationToken cancellationToken = default)
    {
        using var audit = AccessHistory.Begin("mail.move", email);
        using var client = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        // Junk is resolved before the source is opened, so a missing Junk folder fails without
        // selecting anything.
        var destination = client.GetFolder(SpecialFolder.Junk) ?? throw new InvalidOperationException(L.Get("S1049"));
        var source = GetFolder(client, sourceFolderId);
        await source.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        await source.MoveToAsync(new UniqueId(remoteUid), destination, cancellationToken);
        audit.Complete();
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Moves the message to Trash, or removes it permanently when there is no Trash folder or the
    /// message is already in it.
    /// </summary>
    public async Task DeleteAsync(
        MailProviderSettings provider, string email,
        string appPassword, string sourceFolderId, uint remoteUid,
        CancellationToken cancellationToken = default)
    {
        using var audit = AccessHistory.Begin("mail.delete", email);
        using var client = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var source = GetFolder(client, sourceFolderId);
        await source.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        var trash = client.GetFolder(SpecialFolder.Trash);
        // The folder names are compared case-insensitively, so a source differing from Trash only
        // in case is treated as Trash.
        if (trash is not null && !source.FullName.Equals(trash.FullName, StringComparison.OrdinalIgnoreCase))
            await source.MoveToAsync(new UniqueId(remoteUid), trash, cancellationToken);
        else
        {
            await source.AddFlagsAsync(new UniqueId(remoteUid), MessageFlags.Deleted, true, cancellationToken);
            // The expunge names only this UID, so other messages already flagged \Deleted in the
            // folder are left in place.
            await source.ExpungeAsync([new UniqueId(remoteUid)], cancellationToken);
        }
        audit.Complete();
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Sends a plain-text message to a single address, without a duplicate check and without a Sent
    /// copy.
    /// </summary>
    public async Task SendAsync(
        MailProviderSettings provider, string email,
        string appPassword, string recipient,
        string subject, string body, CancellationToken cancellationToken = default)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(email));
        message.To.Add(MailboxAddress.Parse(recipient.Trim()));
        message.Subject = subject.Trim();
        message.Body = new TextPart("plain") { Text = body };
        using var client = MailTlsPolicy.Configure(new SmtpClient());
        using var audit = AccessHistory.Begin("mail.send", email);
        // Connects with implicit TLS on the SMTP port; STARTTLS is not used.
        await client.ConnectAsync(provider.SmtpHost, provider.SmtpPort, SecureSocketOptions.SslOnConnect, cancellationToken);
        await YandexOAuthService.AuthenticateAsync(client, provider, email, appPassword, cancellationToken, validateNewCredentials: false);
        await client.SendAsync(message, cancellationToken);
        audit.Complete();
        await client.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Sends a reply or forward built from a message fetched from the server, with optional added
    /// files, then files a copy in Sent. The duplicate check by messageId works as in SendNewAsync.
    /// </summary>
    public async Task SendRelatedAsync(
        MailProviderSettings provider, string email,
        string appPassword, string recipient,
        string cc, string bcc, string subject, string userText,
        VelriLia.Models.MailMessageSummary sourceMessage, RelatedMessageKind kind,
        IReadOnlyList<VelriLia.Models.OutgoingAttachment>? outgoingAttachments = null,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default,
        string? messageId = null, string? bodyHtml = null)
    {
        messageId = string.IsNullOrWhiteSpace(messageId) ? MimeUtils.GenerateMessageId() : messageId;
        if (await MessageExistsInSentAsync(provider, email, appPassword, messageId, cancellationToken)) return;
        using var imap = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var folder = GetFolder(imap, sourceMessage.FolderId);
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
        // The original is capped at 25 MiB (26,214,400 bytes) during download, and that transfer
        // is not reported to the caller's progress.
        var original = await folder.GetMessageAsync(
            new UniqueId(sourceMessage.RemoteUid), cancellationToken,
            new LimitedTransferProgress(26214400L, null));
        // The IMAP session closes before the outgoing message is built and sent.
        await imap.DisconnectAsync(true, cancellationToken);

        var outgoing = new MimeMessage { Date = DateTimeOffset.Now, Subject = subject.Trim(), MessageId = messageId };
        outgoing.From.Add(MailboxAddress.Parse(email));
        var effectiveRecipient = recipient.Trim();
        // When a reply still goes to the original sender's address, it is redirected to the first
        // Reply-To mailbox, or else the first From mailbox. For example, a message from a@x with
        // Reply-To list@y is answered to list@y; a recipient the user changed is kept as typed.
        if (kind == RelatedMessageKind.Reply &&
            effectiveRecipient.Equals(sourceMessage.SenderAddress, StringComparison.OrdinalIgnoreCase) &&
            (original.ReplyTo.Mailboxes.FirstOrDefault() ?? original.From.Mailboxes.FirstOrDefault()) is { } replyAddress)
            effectiveRecipient = replyAddress.ToString();
        AddAddresses(outgoing.To, effectiveRecipient);
        AddAddresses(outgoing.Cc, cc);
        AddAddresses(outgoing.Bcc, bcc);
        // Threading headers: In-Reply-To holds the original id, and References holds the
        // original's references plus that id once.
        if (kind == RelatedMessageKind.Reply && !string.IsNullOrWhiteSpace(original.MessageId))
        {
            outgoing.InReplyTo = original.MessageId;
            foreach (var reference in original.References) outgoing.References.Add(reference);
            if (!outgoing.References.Contains(original.MessageId)) outgoing.References.Add(original.MessageId);
        }

        var originalPlain = GetOriginalPlainText(original);
        var originalHtml = GetOriginalHtml(original, originalPlain);
        // When the original has no From mailbox, the sender address from the summary is used.
        var originalSender = original.From.Mailboxes.FirstOrDefault()?.ToString() ?? sourceMessage.SenderAddress;
        var (plain, html) = kind == RelatedMessageKind.Forward
            ? BuildForwardBodies(userText, originalPlain, originalHtml, originalSender, original.Date, original.Subject, bodyHtml)
            : BuildReplyBodies(userText, originalPlain, originalHtml, originalSender, original.Date, bodyHtml);
        var content = new MultipartAlternative();
        content.Add(new TextPart("plain") { Text = plain });
        content.Add(new TextPart("html") { Text = html });
        var addedAttachments = outgoingAttachments ?? Array.Empty<VelriLia.Models.OutgoingAttachment>();
        // Forwards always get multipart/mixed, even when there is nothing to attach.
        if (kind == RelatedMessageKind.Forward || addedAttachments.Count > 0)
        {
            var mixed = new Multipart("mixed") { content };
            if (kind == RelatedMessageKind.Forward)
                foreach (var part in original.BodyParts.Where(IsForwardableAttachment))
                    mixed.Add(await CloneEntityAsync(part, cancellationToken));
            foreach (var attachment in addedAttachments)
            {
                // Added files are read fully into memory here, unlike SendNewAsync, which streams
                // them from open files.
                var bytes = await File.ReadAllBytesAsync(attachment.LocalPath, cancellationToken);
                mixed.Add(new MimePart(MimeTypes.GetMimeType(attachment.FileName))
                {
                    Content = new MimeContent(new MemoryStream(bytes)),
                    ContentDisposition = new ContentDisposition("attachment"),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = attachment.FileName
                });
            }
            outgoing.Body = mixed;
        }
        else outgoing.Body = content;
        await SendSmtpAsync(provider, email, appPassword, outgoing, progress, cancellationToken);
        try { await EnsureStoredInSentAsync(provider, email, appPassword, outgoing, cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { await ErrorLogService.LogAsync(ex, "mail.sent-copy", email, true); }
    }

    /// <summary>
    /// Downloads one attachment into the cache under a unique name, marks the file and returns its
    /// path, MIME type and cleaned name.
    /// </summary>
    public async Task<DownloadedAttachment> DownloadAttachmentAsync(
        MailProviderSettings provider, string email,
        string appPassword, string folderId, uint remoteUid,
        VelriLia.Models.MailAttachmentInfo attachment, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        using var audit = AccessHistory.Begin("mail.attachment", email);
        using var imap = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var folder = GetFolder(imap, folderId);
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
        var uid = new UniqueId(remoteUid);
        var summary = (await folder.FetchAsync([uid], MessageSummaryItems.BodyStructure, cancellationToken)).FirstOrDefault();
        // attachment.Index must follow the order in which the BODYSTRUCTURE attachments are
        // enumerated; an out-of-range index or a missing message throws.
        var part = summary?.Attachments.ElementAtOrDefault(attachment.Index)
            ?? throw new InvalidOperationException(L.Get("S0225"));
        // Octets is the encoded size on the server, so a Base64 part over 25 MiB is refused before
        // any download; the limit is enforced again during the transfer.
        if (part is { } d && d.Octets > 26214400L)
            throw new InvalidDataException(L.Get("S0226"));
        var entity = await folder.GetBodyPartAsync(uid, part, cancellationToken, new LimitedTransferProgress(26214400L, progress));
        var directory = Path.Combine(ProfileStorage.CacheDirectory, "mail-attachments");
        Directory.CreateDirectory(directory);
        var safeName = MailSecurity.SafeFileName(attachment.FileName);
        // The GUID prefix together with CreateNew means an existing file is never overwritten,
        // even for equal names.
        var path = Path.Combine(directory, $"{Guid.NewGuid():N}-{safeName}");
        try
        {
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // MIME parts are decoded to their raw bytes; other entities, such as attached
                // messages, are written in MIME form.
                if (entity is MimePart mimePart && mimePart.Content is not null)
                    await mimePart.Content.DecodeToAsync(output, cancellationToken);
                else await entity.WriteToAsync(output, cancellationToken);
            }
            await MailSecurity.MarkDownloadedAsync(path);
            audit.Complete();
            await imap.DisconnectAsync(true, cancellationToken);
            return new DownloadedAttachment(path, MimeTypes.GetMimeType(safeName), safeName);
        }
        catch { try { File.Delete(path); } catch { } throw; }
        finally { entity.Dispose(); }
    }

    /// <summary>
    /// UidValidity must equal the folder's value, MaximumUid is an inclusive upper bound, and null
    /// Senders or SelectedUids means no filter on that field.
    /// </summary>
    public sealed record FolderReadRequest(
        uint UidValidity, uint MaximumUid, string[]? Senders,
        uint[]? SelectedUids = null);

    public sealed record DownloadedAttachment(string Path, string ContentType, string FileName);

    /// <summary>
    /// Chooses the threading headers, body layout and forwarded parts in SendRelatedAsync.
    /// </summary>
    public enum RelatedMessageKind
    {
        Reply = 0,
        Forward = 1
    }

    /// <summary>
    /// Turns MailKit byte counts into a fraction from 0 to 1 for the caller's progress.
    /// </summary>
    private sealed class TransferProgress(IProgress<double> progress) : ITransferProgress
    {
        private double _lastValue;
        /// <summary>
        /// When the total size is unknown, the last known fraction is repeated, which is 0 at the
        /// start.
        /// </summary>
        public void Report(long bytesTransferred) => progress.Report(_lastValue);
        public void Report(long bytesTransferred, long totalSize)
        {
            // Example: 3,000 of 12,000 bytes reports 0.25; a zero total keeps the previous value.
            if (totalSize > 0) _lastValue = Math.Clamp((double)bytesTransferred / totalSize, 0, 1);
            progress.Report(_lastValue);
        }
    }

    /// <summary>
    /// Counts only files directly in the cache directory; a file whose length cannot be read adds 0
    /// bytes but is still counted.
    /// </summary>
    public static (long Bytes, int Files) GetAttachmentCacheSize()
    {
        var root = Path.Combine(ProfileStorage.CacheDirectory, "mail-attachments");
        if (!Directory.Exists(root)) return (0, 0);
        var files = Directory.EnumerateFiles(root).ToList();
        return (files.Sum(path => { try { return new FileInfo(path).Length; } catch { return 0L; } }), files.Count);
    }

    /// <summary>
    /// Deletes on a best-effort basis; files that cannot be deleted are skipped silently.
    /// </summary>
    public static void ClearAttachmentCache()
    {
        var root = Path.Combine(ProfileStorage.CacheDirectory, "mail-attachments");
        if (!Directory.Exists(root)) return;
        foreach (var path in Directory.EnumerateFiles(root))
            try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// The plain reply is the user's text, a blank line, the localized header and the original with
    /// every line quoted. The HTML version puts the encoded header and the already sanitized
    /// original in a styled blockquote.
    /// </summary>
    private static (string Plain, string Html) BuildReplyBodies(
        string userText, string originalPlain, string originalHtml,
        string sender, DateTimeOffset date, string? userHtml = null)
    {
        var header = L.F("S0113",
            date.ToString("dd.MM.yyyy HH:mm", L.Culture), sender);
        // TrimEnd removes trailing blank lines from the user's text, so exactly one empty line
        // comes before the header.
        var plain = $"{userText.TrimEnd()}\n\n{header}\n{QuotePlain(originalPlain)}";
        var userPart = string.IsNullOrEmpty(userHtml)
            ? TextToHtml(userText) : ComposeFormatting.Sanitize(userHtml);
        var html = WrapHtml($"{userPart}" +
            $"<div style=\"margin-top:18px;color:#706b74;font-size:13px\">{WebUtility.HtmlEncode(header)}</div>" +
            $"<blockquote style=\"margin:8px 0 0 0;padding-left:12px;border-left:2px solid #b8b1bd\">{originalHtml}</blockquote>");
        return (plain, html);
    }

    /// <summary>
    /// Unlike a reply, the original is appended unquoted after a metadata block. Sender and subject
    /// are HTML-encoded before insertion, and a null subject becomes empty.
    /// </summary>
    private static (string Plain, string Html) BuildForwardBodies(
        string userText, string originalPlain, string originalHtml,
        string sender, DateTimeOffset date, string subject, string? userHtml = null)
    {
        var sentAt = date.ToString("dd.MM.yyyy HH:mm", L.Culture);
        var header = L.F("S0013", sender, sentAt, subject);
        var plain = $"{userText.TrimEnd()}\n\n{header}\n\n{originalPlain}";
        var metadata = L.F("S0027", WebUtility.HtmlEncode(sender), sentAt, WebUtility.HtmlEncode(subject ?? string.Empty));
        var userPart = string.IsNullOrEmpty(userHtml) ? TextToHtml(userText) : ComposeFormatting.Sanitize(userHtml);
        var html = WrapHtml(
            $"{userPart}{metadata}" +
            $"<div style=\"margin-top:12px\">{originalHtml}</div>");
        return (plain, html);
    }

    /// <summary>
    /// Prefers the text body. Otherwise it turns line breaks and closing block tags into newlines,
    /// other tags into spaces, decodes entities and collapses spaces and tabs. Example:
    /// "&lt;p&gt;Hi&amp;amp;bye&lt;/p&gt;&lt;br&gt;x" becomes "Hi&amp;bye\n\nx". Tags are stripped
    /// before decoding, so an encoded "&amp;lt;b&amp;gt;" survives as literal text.
    /// </summary>
    private static string GetOriginalPlainText(MimeMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.TextBody)) return message.TextBody.Trim();
        var withoutBlockBoundaries = Regex.Replace(message.HtmlBody ?? string.Empty,
            "<(br|/p|/div|/li|/tr)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(withoutBlockBoundaries, "<[^>]+>", " ")), "[ \\t]+", " ").Trim();
    }

    /// <summary>
    /// Without HTML, the plain fallback is escaped instead. Otherwise the content of the first body
    /// element is kept when one matches, inline images are resolved with a 10 MiB (10,485,760-byte)
    /// limit, and the result is sanitized.
    /// </summary>
    private static string GetOriginalHtml(MimeMessage message, string plainFallback)
    {
        if (string.IsNullOrWhiteSpace(message.HtmlBody)) return TextToHtml(plainFallback);
        var document = message.HtmlBody;
        var bodyMatch = Regex.Match(document, "<body\\b[^>]*>(.*?)</body>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (bodyMatch.Success) document = bodyMatch.Groups[1].Value;
        return MailHtmlService.Sanitize(MailHtmlService.ResolveInlineImages(
            message, document, 10485760L));
    }

    /// <summary>
    /// "\r\n" is replaced before "\n" so CRLF yields one &lt;br&gt; with no stray carriage return:
    /// "a\r\nb" becomes "a&lt;br&gt;b".
    /// </summary>
    private static string TextToHtml(string text) =>
        WebUtility.HtmlEncode(text ?? string.Empty)
            .Replace("\r\n", "<br>", StringComparison.Ordinal)
            .Replace("\n", "<br>", StringComparison.Ordinal);

    /// <summary>
    /// Prefixes every line with "&gt; ", empty lines included: "a\r\n\r\nb" becomes "&gt; a\n&gt;
    /// \n&gt; b".
    /// </summary>
    private static string QuotePlain(string text) =>
        string.Join('\n', text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n').Select(line => "> " + line));

    /// <summary>
    /// Wraps a fragment in a complete UTF-8 HTML document with fixed inline body styles.
    /// </summary>
    private static string WrapHtml(string body) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"></head>" +
        "<body style=\"font-family:Arial,sans-serif;font-size:14px;line-height:1.45;color:#222\">" +
        body + "</body></html>";

    private static void AddAddresses(InternetAddressList target, string addresses)
    {
        if (string.IsNullOrWhiteSpace(addresses)) return;
        // Semicolons become commas because the list parser separates addresses with commas; an
        // empty or blank string adds nothing.
        target.AddRange(InternetAddressList.Parse(addresses.Replace(';', ',')));
    }

    /// <summary>
    /// Opens one SMTP connection per message with implicit TLS, authenticates, sends with optional
    /// byte progress and disconnects.
    /// </summary>
    private static async Task SendSmtpAsync(MailProviderSettings provider, string email,
        string appPassword, MimeMessage message, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var smtp = MailTlsPolicy.Configure(new SmtpClient());
        using var audit = AccessHistory.Begin("mail.send", email);
        await smtp.ConnectAsync(provider.SmtpHost, provider.SmtpPort, SecureSocketOptions.SslOnConnect, cancellationToken);
        await YandexOAuthService.AuthenticateAsync(smtp, provider, email, appPassword, cancellationToken, validateNewCredentials: false);
        await smtp.SendAsync(message, cancellationToken, progress is null ? null : new TransferProgress(progress));
        audit.Complete();
        await smtp.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Searches Sent for the Message-Id with angle brackets removed. A missing Sent folder or any
    /// error except cancellation yields false.
    /// </summary>
    private static async Task<bool> MessageExistsInSentAsync(MailProviderSettings provider, string email, string appPassword, string messageId, CancellationToken cancellationToken)
    {
        try
        {
            using var imap = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
            var sent = imap.GetFolder(SpecialFolder.Sent);
            if (sent is null) return false;
            await sent.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            var matches = await sent.SearchAsync(SearchQuery.HeaderContains("Message-Id", messageId.Trim('<', '>')), cancellationToken);
            await imap.DisconnectAsync(true, cancellationToken);
            return matches.Count > 0;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Searches again just before appending, so a copy that the server filed in Sent on its own is
    /// not added twice. The copy is stored as \Seen, and nothing is stored when there is no Sent
    /// folder.
    /// </summary>
    private static async Task EnsureStoredInSentAsync(MailProviderSettings provider, string email, string appPassword, MimeMessage message, CancellationToken cancellationToken)
    {
        using var imap = await ConnectImapAsync(provider, email, appPassword, cancellationToken);
        var sent = imap.GetFolder(SpecialFolder.Sent);
        if (sent is null)
        {
            await imap.DisconnectAsync(true, cancellationToken);
            return;
        }
        await sent.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
        var matches = await sent.SearchAsync(SearchQuery.HeaderContains("Message-Id", message.MessageId.Trim('<', '>')), cancellationToken);
        if (matches.Count == 0)
            await sent.AppendAsync(message, MessageFlags.Seen, cancellationToken);
        await imap.DisconnectAsync(true, cancellationToken);
    }

    /// <summary>
    /// Text parts count only when marked as attachments, other MIME parts always, and embedded
    /// messages always. Example: an inline text/plain body is skipped, while a text/csv attachment
    /// or an inline image/png is kept.
    /// </summary>
    private static bool IsForwardableAttachment(MimeEntity entity) =>
        entity is MimePart part ? part.IsAttachment || !part.ContentType.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase) :
        entity is MessagePart;

    /// <summary>
    /// Copies an entity by writing it to memory and parsing it back. Rewinding is required, or the
    /// parser would start at the end of the buffer.
    /// </summary>
    private static async Task<MimeEntity> CloneEntityAsync(MimeEntity entity, CancellationToken cancellationToken)
    {
        await using var buffer = new MemoryStream();
        await entity.WriteToAsync(buffer, cancellationToken);
        buffer.Position = 0;
        return await MimeEntity.LoadAsync(buffer, cancellationToken);
    }

    /// <summary>
    /// Checks account health, then connects and authenticates with a 30-second timeout per command
    /// and a 20-second budget for connecting and signing in together. The caller owns the returned
    /// client; on failure the client is disposed before the exception leaves.
    /// </summary>
    private static async Task<ImapClient> ConnectImapAsync(MailProviderSettings provider,
        string email, string appPassword, CancellationToken cancellationToken,
        string diagnosticChannel = "operation")
    {
        using var audit = AccessHistory.Begin("mail.connect", email);
        MailAccountHealth.Check(provider, email, appPassword);
        var client = MailTlsPolicy.Configure(new ImapClient(ImapDiagnostics.Logger(provider, diagnosticChannel)) { Timeout = 30_000 });
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connect.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await client.ConnectAsync(provider.ImapHost, provider.ImapPort, SecureSocketOptions.SslOnConnect, connect.Token);
            await YandexOAuthService.AuthenticateAsync(client, provider, email, appPassword, connect.Token, validateNewCredentials: false);
            audit.Complete();
            return client;
        }
        catch (Exception ex) when (MailConnectionRecovery.IsConnectionCancellation(ex, cancellationToken, connect.Token))
        { client.Dispose(); throw MailConnectionRecovery.ConnectionCancellation(ex, cancellationToken); }
        catch { client.Dispose(); throw; }
    }

    /// <summary>
    /// Walks the tree depth-first through the full listing, not just subscribed folders. A folder
    /// flagged \NoSelect is not added but its children are still visited, and a folder flagged with
    /// no children is not descended into.
    /// </summary>
    private static async Task AddFoldersAsync(IMailFolder parent, ICollection<string> result, CancellationToken cancellationToken)
    {
        foreach (var folder in await parent.GetSubfoldersAsync(false, cancellationToken))
        {
            if ((folder.Attributes & (FolderAttributes.NonExistent | FolderAttributes.NoSelect)) == 0) result.Add(folder.FullName);
            if ((folder.Attributes & (FolderAttributes.NoInferiors | FolderAttributes.HasNoChildren)) == 0)
                await AddFoldersAsync(folder, result, cancellationToken);
        }
    }

    /// <summary>
    /// Maps the app's folder id to a server folder through ImapFolderResolver.
    /// </summary>
    private static IMailFolder GetFolder(ImapClient client, string folderId) =>
        ImapFolderResolver.Resolve(client, folderId);
}
