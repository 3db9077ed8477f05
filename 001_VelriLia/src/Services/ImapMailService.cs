/*
 * Reads IMAP folders and changes flags, turning server data into MailMessageSummary objects. Every
 * public method takes a lease from the shared session pool under a lane name, resolves and opens
 * the folder, and does its work. It calls lease.Complete() only after every step has succeeded.
 * Header loading goes through FetchHeadersAsync and ToSummary, so sync, missing-header loads and
 * search all build summaries the same way. Stored UIDs are checked against the folder's
 * UIDVALIDITY, and a mismatch or a vanished message surfaces as MailMailboxChangedException.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using MimeKit.Cryptography;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// IMAP reads and flag changes over pooled sessions, one lane per kind of work ("sync", "body",
/// "search", "flags"), so a long sync never holds up opening a message.
/// </summary>
public sealed class ImapMailService : IAsyncDisposable
{
    /// <summary>
    /// Caps how many UIDs go into one header FETCH, both in sync and in search.
    /// </summary>
    private const int FetchBatch = 200;
    /// <summary>
    /// 25 × 1024 × 1024 bytes. This is the size above which only one body part is fetched, and the
    /// cap passed to LimitedTransferProgress.
    /// </summary>
    private const long MaximumMessageBytes = 26214400L;
    /// <summary>
    /// BodyStructure lets ToSummary know about attachments and lets LoadMessageAsync pick the HTML
    /// or text part later. LoadMessageAsync drops PreviewText from this set and adds Size.
    /// </summary>
    private const MessageSummaryItems HeaderItems = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope |
        MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure |
        MessageSummaryItems.PreviewText;
    /// <summary>
    /// For messages already cached, only read/flag state and the arrival date are reconciled.
    /// </summary>
    private const MessageSummaryItems StateItems = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags |
        MessageSummaryItems.InternalDate;
    private readonly ImapSessionPool _sessions = new();

    /// <summary>
    /// One pass over a folder: headers of unknown messages among the newest initialCount (with
    /// downloadAll also every unknown arrival above the last seen UID), the read, flag and date
    /// state of the known ones (only what changed since HighestModSeq when CONDSTORE allows an
    /// incremental pass) and the full UID set. A changed UIDVALIDITY treats nothing as known.
    /// </summary>
    public async Task<MailSyncResult> ConnectAndLoadInboxAsync(
        MailProviderSettings provider, string folderId, string email, string password,
        HashSet<uint> knownUids, MailSyncState syncState, bool downloadAll, bool forceFullReconcile,
        int initialCount, CancellationToken cancellationToken)
    {
        // The finally block reports timing, outcome and count even when an exception escapes. full
        // starts true, so a pass that fails before the mode is decided is reported as full.
        var started = Stopwatch.GetTimestamp();
        bool success = false, full = true;
        var loaded = 0;
        try
        {
            using var lease = await _sessions.AcquireAsync(provider, email, password, "sync", cancellationToken);
            var folder = ImapFolderResolver.Resolve(lease.Client, folderId);
            await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            // A stored UidValidity of 0 means the folder was never synced, so it does not count as
            // a change.
            var validityChanged = syncState.UidValidity != 0 && syncState.UidValidity != folder.UidValidity;
            // After a UIDVALIDITY change every UID is treated as unknown, so no states are fetched
            // and all messages are candidates for download.
            var known = validityChanged ? [] : knownUids;
            // Sorted newest first, so Take(initialCount) picks the newest UIDs and server[0]
            // becomes the last seen UID.
            var server = (await folder.SearchAsync(SearchQuery.All, cancellationToken)).OrderByDescending(uid => uid.Id).ToList();
            // Example: no forced reconcile, same UIDVALIDITY, stored modseq 120, and a server with
            // CONDSTORE reporting 130 gives an incremental pass. If any one condition fails, the
            // pass is full.
            var incremental = !forceFullReconcile && !validityChanged && syncState.HighestModSeq > 0
                && folder.Supports(FolderFeature.ModSequences) && folder.HighestModSeq > 0;
            full = !incremental;
            var unread = new Dictionary<uint, bool>();
            var flagged = new Dictionary<uint, bool>();
            var dates = new Dictionary<uint, DateTimeOffset>();
            // Known UIDs that the server no longer lists are left out here. The full UID set in
            // the result lets the caller notice them.
            var knownOnServer = server.Where(uid => known.Contains(uid.Id)).ToList();
            // An unchanged HIGHESTMODSEQ means no flag changed since the last pass.
            if (knownOnServer.Count > 0 && (full || folder.HighestModSeq != (ulong)syncState.HighestModSeq))
                foreach (var chunk in knownOnServer.Chunk(500))
                {
                    // In incremental mode, CHANGEDSINCE returns only messages changed after the
                    // stored modseq, so the dictionaries hold just those changes. A full pass
                    // holds every known message that carries flags.
                    var states = incremental
                        ? await folder.FetchAsync(chunk, (ulong)syncState.HighestModSeq, StateItems, cancellationToken)
                        : await folder.FetchAsync(chunk, StateItems, cancellationToken);
                    foreach (var state in states)
                    {
                        // A state without flags or a date adds no entry, so a missing key means no
                        // new information rather than a cleared flag.
                        if (state.Flags is { } flags)
                        {
                            unread[state.UniqueId.Id] = !flags.HasFlag(MessageFlags.Seen);
                            flagged[state.UniqueId.Id] = flags.HasFlag(MessageFlags.Flagged);
                        }
                        if (state.InternalDate is { } date) dates[state.UniqueId.Id] = date;
                    }
                }
            // Example: initialCount 50 on a folder of 300 UIDs, with 10 unknown among the newest
            // 50, fetches those 10. A negative count becomes 0.
            var fresh = server.Take(Math.Max(0, initialCount)).Where(uid => !known.Contains(uid.Id));
            // Union removes UIDs picked by both rules. Unknown UIDs at or below LastSeenUid that
            // fall outside the newest window still stay unfetched in this pass.
            if (downloadAll)
                fresh = fresh.Union(server.Where(uid => uid.Id > (validityChanged ? 0 : syncState.LastSeenUid) && !known.Contains(uid.Id)));
            var messages = new List<MailMessageSummary>();
            foreach (var chunk in fresh.Chunk(FetchBatch))
                messages.AddRange(await FetchHeadersAsync(folder, chunk, provider, email, folderId, cancellationToken));
            loaded = messages.Count;
            // Ties on date are ordered by UID. The last seen UID is 0 for an empty folder.
            var result = new MailSyncResult(
                messages.OrderByDescending(message => message.ReceivedAt).ThenByDescending(message => message.RemoteUid).ToList(), unread, dates,
                server.Select(uid => uid.Id).ToHashSet(), folder.UidValidity, (long)folder.HighestModSeq,
                server.Count > 0 ? server[0].Id : 0, validityChanged, full)
            { FlaggedStates = flagged };
            lease.Complete();
            success = true;
            return result;
        }
        finally
        {
            // loaded stays 0 when the pass fails before its headers are counted.
            ImapDiagnostics.SyncCompleted(provider, folderId, Stopwatch.GetElapsedTime(started), success, loaded, full);
        }
    }

    /// <summary>
    /// Loads, newest first and in batches, the headers of every message in the folder that is not
    /// in knownUids. Each batch is handed to saveBatch and its UIDs added to knownUids before the
    /// next one is fetched, so a cancelled run keeps what it already stored.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> LoadMissingHeadersAsync(
        MailProviderSettings provider, string folderId, string email, string password,
        HashSet<uint> knownUids, CancellationToken cancellationToken,
        Func<IReadOnlyList<MailMessageSummary>, Task> saveBatch)
    {
        using var lease = await _sessions.AcquireAsync(provider, email, password, "sync", cancellationToken);
        var folder = ImapFolderResolver.Resolve(lease.Client, folderId);
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
        // Every UID not yet in knownUids, newest first, so the most recent mail is stored first.
        var missing = (await folder.SearchAsync(SearchQuery.All, cancellationToken))
            .Where(uid => !knownUids.Contains(uid.Id)).OrderByDescending(uid => uid.Id).ToList();
        var loaded = new List<MailMessageSummary>();
        foreach (var chunk in missing.Chunk(FetchBatch))
        {
            var batch = await FetchHeadersAsync(folder, chunk, provider, email, folderId, cancellationToken);
            // The batch is saved before its UIDs enter knownUids. If saveBatch throws, those UIDs
            // stay unknown, and the caller's set reflects only batches that were stored.
            await saveBatch(batch);
            foreach (var message in batch) knownUids.Add(message.RemoteUid);
            loaded.AddRange(batch);
        }
        lease.Complete();
        return loaded;
    }

    /// <summary>
    /// Downloads one message in full. A nonzero uidValidity must still match the folder; a
    /// message over 25 MiB loads only its text part (no inline images). With markAsRead the
    /// server gets \Seen.
    /// </summary>
    public async Task<MailMessageSummary> LoadMessageAsync(
        MailProviderSettings provider, string folderId, string email, string password, uint uid,
        CancellationToken cancellationToken, uint uidValidity = 0, bool markAsRead = true)
    {
        using var lease = await _sessions.AcquireAsync(provider, email, password, "body", cancellationToken);
        // The folder opens read-write only when \Seen may be set.
        var folder = await OpenAsync(lease.Client, folderId, uidValidity,
            markAsRead ? FolderAccess.ReadWrite : FolderAccess.ReadOnly, cancellationToken);
        var id = new UniqueId(uid);
        // PreviewText is dropped because the preview is rebuilt from the body, and Size is added
        // for the size check. An empty fetch means the UID is gone.
        var summary = (await folder.FetchAsync([id], (HeaderItems & ~MessageSummaryItems.PreviewText) | MessageSummaryItems.Size, cancellationToken)).FirstOrDefault()
            ?? throw new MailMailboxChangedException();
        var result = ToSummary(summary, provider, email, folderId);
        string body;
        bool html;
        HeaderList headers;
        // An unknown size counts as 0 and takes the full download. LimitedTransferProgress still
        // aborts it with InvalidDataException past the cap.
        if ((summary.Size ?? 0) <= MaximumMessageBytes)
        {
            using var message = await folder.GetMessageAsync(id, cancellationToken, new LimitedTransferProgress(MaximumMessageBytes, null));
            html = !string.IsNullOrWhiteSpace(message.HtmlBody);
            // HTML is preferred when present, with inline images resolved against the loaded
            // message. Otherwise the text body is used, or an empty string.
            body = html ? MailHtmlService.ResolveInlineImages(message, message.HtmlBody!) : message.TextBody ?? string.Empty;
            headers = message.Headers;
        }
        else
        {
            // For large messages only one part is downloaded, HTML first, so the attached content
            // never arrives. The headers are fetched separately.
            BodyPartText? part = summary.HtmlBody ?? summary.TextBody;
            html = part is not null && part.IsHtml;
            // A part that does not come back as a TextPart yields an empty body.
            body = part is null ? string.Empty : (await folder.GetBodyPartAsync(id, part, cancellationToken,
                new LimitedTransferProgress(MaximumMessageBytes, null)) as TextPart)?.Text ?? string.Empty;
            headers = await folder.GetHeadersAsync(id, cancellationToken);
        }
        // The flag is set only when the fetched state says unread, and result is updated to match.
        if (markAsRead && result.IsUnread)
        {
            await folder.AddFlagsAsync(id, MessageFlags.Seen, true, cancellationToken);
            result.IsUnread = false;
        }
        lease.Complete();
        result.Body = body;
        result.BodyIsHtml = html;
        // Style, script and head blocks are replaced by a space before the plain-text conversion,
        // so CSS or script text does not end up in the preview.
        result.Preview = Preview(html ? MailHtmlService.ToPlainText(Regex.Replace(body, "<(style|script|head)\\b[^>]*>.*?</\\1>", " ",
            RegexOptions.IgnoreCase | RegexOptions.Singleline)) : body);
        // Index is the position in the BODYSTRUCTURE attachment list. Attachments without a file
        // name get a localized placeholder name.
        result.Attachments = summary.Attachments.Select((attachment, index) => new MailAttachmentInfo
        {
            Index = index,
            FileName = string.IsNullOrWhiteSpace(attachment.FileName) ? L.Get("S1723") : attachment.FileName,
            ContentType = attachment.ContentType.MimeType,
            Size = attachment.Octets
        }).ToList();
        result.AuthenticatedDomain = AuthenticatedDomain(headers);
        result.IsDomainAuthenticationChecked = true;
        result.BodyIsLoaded = true;
        return result;
    }

    /// <summary>
    /// The sender domain the receiving server vouched for in its own (topmost)
    /// Authentication-Results header; empty when nothing aligned with From passed.
    /// </summary>
    public async Task<string> LoadAuthenticatedDomainAsync(
        MailProviderSettings provider, string folderId, string email, string password, uint uid,
        uint uidValidity, CancellationToken cancellationToken)
    {
        using var lease = await _sessions.AcquireAsync(provider, email, password, "body", cancellationToken);
        var folder = await OpenAsync(lease.Client, folderId, uidValidity, FolderAccess.ReadOnly, cancellationToken);
        var id = new UniqueId(uid);
        // The UID SEARCH turns a message that has vanished into MailMailboxChangedException before
        // its headers are requested.
        if ((await folder.SearchAsync(SearchQuery.Uids([id]), cancellationToken)).Count == 0)
            throw new MailMailboxChangedException();
        var headers = await folder.GetHeadersAsync(id, cancellationToken);
        lease.Complete();
        return AuthenticatedDomain(headers);
    }

    /// <summary>
    /// Sets or clears \Flagged. The folder must still have uidValidity (zero never matches) and
    /// the message must still exist, otherwise nothing is confirmed.
    /// </summary>
    public async Task SetFlaggedAsync(
        MailProviderSettings provider, string folderId, string email, string password, uint uid,
        uint uidValidity, bool flagged, CancellationToken cancellationToken)
    {
        // Zero is rejected before any connection is made, unlike OpenAsync, which skips the check
        // for zero.
        if (uidValidity == 0) throw new MailMailboxChangedException();
        using var lease = await _sessions.AcquireAsync(provider, email, password, "flags", cancellationToken);
        var folder = await OpenAsync(lease.Client, folderId, uidValidity, FolderAccess.ReadWrite, cancellationToken);
        var id = new UniqueId(uid);
        if (flagged) await folder.AddFlagsAsync(id, MessageFlags.Flagged, true, cancellationToken);
        else await folder.RemoveFlagsAsync(id, MessageFlags.Flagged, true, cancellationToken);
        // The flag state is fetched again after the change. A missing message or an unchanged flag
        // throws, and Complete is not reached.
        var state = (await folder.FetchAsync([id], MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, cancellationToken)).FirstOrDefault();
        if (state?.Flags is not { } flags || flags.HasFlag(MessageFlags.Flagged) != flagged)
            throw new MailMailboxChangedException();
        lease.Complete();
    }

    /// <summary>
    /// Server SEARCH over the folders the query covers (all incoming folders, Sent and Spam when
    /// it names none). Up to limit newest hits get their headers cached under the folder's
    /// UIDVALIDITY; Incomplete says hits were left out or a folder could not be searched.
    /// </summary>
    public async Task<MailServerSearchResult> SearchServerAsync(
        MailProviderSettings provider, MailCredential credential, MailSearchQuery query, int limit,
        MailCacheService cache, CancellationToken cancellationToken)
    {
        // Normalized the same way ToSummary stores AccountEmail, so the folder filter and cache
        // keys match.
        var email = credential.Email.Trim().ToLowerInvariant();
        // A selected folder expands to its view folders; otherwise the general folders plus this
        // account's incoming folders are used. BelongsTo and Distinct keep each folder of this
        // account once.
        var folderIds = (query.FolderId is { } selected
                ? MailFolderIds.ViewFolders(selected)
                : MailFolderIds.All.Concat(MailFolderIds.IncomingFor(email)))
            .Where(id => MailFolderIds.BelongsTo(id, email)).Distinct().ToArray();
        using var lease = await _sessions.AcquireAsync(provider, email, credential.Password, "search", cancellationToken);
        var found = new List<MailMessageSummary>();
        var incomplete = false;
        var remote = MailServerSearchPolicy.Build(query);
        foreach (var folderId in folderIds)
        {
            IMailFolder folder;
            // A role the server does not offer (no Spam folder, say) is simply not searched.
            try { folder = ImapFolderResolver.Resolve(lease.Client, folderId); }
            catch (InvalidOperationException) { continue; }
            catch (FolderNotFoundException) { continue; }
            await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            // Hits newest first, so the limit keeps the most recent matches in each folder.
            var hits = (await folder.SearchAsync(remote, cancellationToken)).OrderByDescending(uid => uid.Id).ToList();
            var matches = new List<MailMessageSummary>();
            var fetched = 0;
            while (fetched < hits.Count && matches.Count < limit)
            {
                // Example: limit 50 with no matches yet fetches 50, and with 45 matches it fetches
                // max(5, 20) = 20. The batch is never more than 200. The extra covers hits that
                // MatchesMetadata drops locally.
                var chunk = hits.Skip(fetched).Take(Math.Min(FetchBatch, Math.Max(limit - matches.Count, 20))).ToList();
                fetched += chunk.Count;
                var batch = await FetchHeadersAsync(folder, chunk, provider, email, folderId, cancellationToken);
                // Every fetched header is cached, including hits that the metadata filter then
                // drops.
                try { await cache.SaveSearchHeadersAsync(email, folderId, folder.UidValidity, batch, cancellationToken); }
                catch (InvalidOperationException)
                {
                    // The cached folder belongs to another UIDVALIDITY: its hits cannot be told
                    // apart from other messages until the folder is synchronized again.
                    incomplete = true;
                    // Matches already gathered for this folder are discarded, and no more are
                    // fetched from it.
                    matches.Clear();
                    break;
                }
                matches.AddRange(batch.Where(message => MailServerSearchPolicy.MatchesMetadata(query, message)));
            }
            // True when hits were left unfetched, which includes the break above and a limit of 0.
            incomplete |= fetched < hits.Count;
            found.AddRange(matches);
        }
        lease.Complete();
        // Folders are merged and ordered once more. Hits beyond limit across all folders also mark
        // the result incomplete.
        var ordered = found.OrderByDescending(message => message.ReceivedAt).ThenByDescending(message => message.RemoteUid).ToList();
        return new MailServerSearchResult(ordered.Take(limit).ToList(), incomplete || ordered.Count > limit);
    }

    public ValueTask DisposeAsync() => _sessions.DisposeAsync();

    private static async Task<IMailFolder> OpenAsync(ImapClient client, string folderId, uint uidValidity,
        FolderAccess access, CancellationToken cancellationToken)
    {
        var folder = ImapFolderResolver.Resolve(client, folderId);
        await folder.OpenAsync(access, cancellationToken);
        // UIDs only identify messages within one UIDVALIDITY.
        if (uidValidity != 0 && folder.UidValidity != uidValidity) throw new MailMailboxChangedException();
        return folder;
    }

    private static async Task<IReadOnlyList<MailMessageSummary>> FetchHeadersAsync(IMailFolder folder,
        IList<UniqueId> uids, MailProviderSettings provider, string email, string folderId, CancellationToken cancellationToken)
    {
        // An empty chunk returns without a server round trip.
        if (uids.Count == 0) return [];
        var summaries = await folder.FetchAsync(uids, HeaderItems, cancellationToken);
        return summaries.Select(summary => ToSummary(summary, provider, email, folderId)).ToList();
    }

    private static MailMessageSummary ToSummary(IMessageSummary summary, MailProviderSettings provider, string email, string folderId)
    {
        // From is used first, then Sender. A blank display name falls back to the address.
        var sender = summary.Envelope?.From.Mailboxes.FirstOrDefault() ?? summary.Envelope?.Sender.Mailboxes.FirstOrDefault();
        var flags = summary.Flags ?? MessageFlags.None;
        // Each call gets a new Guid, so the same UID fetched twice yields two different Ids.
        return new MailMessageSummary
        {
            Id = Guid.NewGuid(),
            AccountEmail = email.Trim().ToLowerInvariant(),
            FolderId = folderId,
            RemoteUid = summary.UniqueId.Id,
            SenderName = string.IsNullOrWhiteSpace(sender?.Name) ? sender?.Address ?? string.Empty : sender.Name.Trim(),
            SenderAddress = sender?.Address?.Trim() ?? string.Empty,
            Subject = summary.Envelope?.Subject ?? string.Empty,
            Preview = Preview(summary.PreviewText),
            Body = string.Empty,
            BodyIsLoaded = false,
            ReceivedAt = summary.InternalDate ?? summary.Envelope?.Date ?? DateTimeOffset.UtcNow,
            AvatarColor = provider.AvatarColor,
            ProviderName = provider.ProviderName,
            ProviderColor = provider.ProviderColor,
            HasAttachments = summary.Body is not null && summary.Attachments.Any(),
            IsUnread = !flags.HasFlag(MessageFlags.Seen),
            IsFlagged = flags.HasFlag(MessageFlags.Flagged)
        };
    }

    /// <summary>
    /// Whitespace collapsed and cut to 180 characters, as the cache keeps previews.
    /// </summary>
    private static string Preview(string? text)
    {
        // Example: 200 characters after collapsing become the first 177 plus "...", which is 180.
        var normalized = Regex.Replace(text ?? string.Empty, "\\s+", " ").Trim();
        return normalized.Length > 180 ? normalized[..177] + "..." : normalized;
    }

    private static string AuthenticatedDomain(HeaderList headers)
    {
        // The domain of the first From mailbox; an unparsable or missing From gives an empty
        // result.
        var from = headers[HeaderId.From] is { } value && InternetAddressList.TryParse(value, out var list)
            ? list.Mailboxes.FirstOrDefault()?.Domain : null;
        // Only the first Authentication-Results header is read.
        var header = headers.FirstOrDefault(h => h.Id == HeaderId.AuthenticationResults);
        if (string.IsNullOrWhiteSpace(from) || header is null
            || !AuthenticationResults.TryParse(header.RawValue, out var results)) return string.Empty;
        static bool Is(AuthenticationMethodProperty p, string name) =>
            p.PropertyType.Equals("header", StringComparison.OrdinalIgnoreCase) && p.Property.Equals(name, StringComparison.OrdinalIgnoreCase);
        // Aligned means the From domain equals the vouched domain or is a subdomain of it.
        // Example: From news.example.com with dkim d=example.com returns news.example.com.
        bool Aligned(string? domain) => !string.IsNullOrWhiteSpace(domain)
            && (from.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || from.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
        // Only passing dmarc results, using header.from, and passing dkim results, using header.d,
        // can vouch. Every other method maps to null and is skipped.
        foreach (var result in results.Results.Where(r => r.Result.Equals("pass", StringComparison.OrdinalIgnoreCase)))
        {
            var property = result.Method.ToLowerInvariant() switch
            {
                "dmarc" => result.Properties.FirstOrDefault(p => Is(p, "from")),
                "dkim" => result.Properties.FirstOrDefault(p => Is(p, "d")),
                _ => null
            };
            if (Aligned(property?.Value)) return from.ToLowerInvariant();
        }
        return string.Empty;
    }
}
