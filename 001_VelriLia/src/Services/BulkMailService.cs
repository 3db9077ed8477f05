/*
 * Performs bulk export, delete or move of IMAP messages, each over a new authenticated connection,
 * and reverses a single move. RunAsync opens the source folder and checks its UIDVALIDITY against
 * the caller's value. For each summary it refetches the headers and confirms the match with
 * BulkMailPolicy.SameMessage before it acts. Exports are streamed to .eml files, while delete and
 * move relocate the message and may yield an UndoMove receipt. The completed callback runs after
 * each message, so messages handled before a later failure stay handled. UndoAsync checks a
 * receipt against the server and moves the message back.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using VelriLia.Models;

namespace VelriLia.Services;

public sealed class BulkMailService
{
    /// <summary>
    /// A 100 MiB cap (104,857,600 bytes) on one exported message, checked against both the
    /// server-reported size and the bytes actually read.
    /// </summary>
    public const long MaximumMessageBytes = 100L * 1024 * 1024;
    /// <summary>
    /// Receipt for UndoAsync. The validity values reveal renumbered folders, and the sender,
    /// subject and date confirm that the destination UID still holds the moved message.
    /// </summary>
    public sealed record UndoMove(
        MailProviderSettings Provider,
        string SourceFolder,
        uint SourceValidity,
        string DestinationFolder,
        uint DestinationValidity,
        uint DestinationUid,
        string Sender,
        string Subject,
        DateTimeOffset Date);

    public async Task RunAsync(
        MailProviderSettings provider,
        string password,
        string folderId,
        uint validity,
        IReadOnlyList<MailMessageSummary> messages,
        string action,
        string destination,
        string exportDirectory,
        Func<MailMessageSummary, string, UndoMove?, Task> completed,
        CancellationToken token)
    {
        // "export" is logged as a read and "delete" as a delete; any other action is logged as a
        // move.
        using var operation = AccessHistory.Begin(action == "export" ? "mail.read" :
            action == "delete" ? "mail.delete" : "mail.move", provider.AccountEmail);
        using var client = MailTlsPolicy.Configure(new ImapClient());
        await client.ConnectAsync(provider.ImapHost, provider.ImapPort, SecureSocketOptions.SslOnConnect, token);
        await YandexOAuthService.AuthenticateAsync(client, provider, provider.AccountEmail, password, token);
        var folder = ImapFolderResolver.Resolve(client, folderId)
            ?? throw new InvalidOperationException(L.Get("S0540"));
        // Export only reads, so it opens read-only; delete and move need read-write to relocate
        // messages.
        await folder.OpenAsync(action == "export" ? FolderAccess.ReadOnly : FolderAccess.ReadWrite, token);
        // Zero is rejected so a caller cannot skip this check. A mismatch means the cached UIDs
        // may now name different messages.
        if (validity == 0 || folder.UidValidity != validity)
            throw new InvalidOperationException(L.Get("S1051"));
        IMailFolder? destinationFolder = null;
        // UIDPLUS lets the server report the message's new UID after a move, which the undo
        // receipt is built from.
        if (action != "export" && !client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
            throw new InvalidOperationException(L.Get("S1381"));
        if (action == "delete")
            destinationFolder = client.GetFolder(SpecialFolder.Trash) ?? throw new InvalidOperationException(L.Get("S0611"));
        if (action == "move") destinationFolder = await client.GetFolderAsync(destination, token);
        // Prevents moving a message onto itself, for example deleting while viewing Trash.
        if (destinationFolder?.FullName == folder.FullName)
            throw new InvalidOperationException(L.Get("S0541"));
        // Loads the destination's UidValidity so the receipt below can fall back to it when the
        // move result carries none.
        if (destinationFolder != null) await destinationFolder.StatusAsync(StatusItems.UidValidity, token);
        foreach (var message in messages)
        {
            token.ThrowIfCancellationRequested();
            var headerResult = await folder.FetchAsync([new UniqueId(message.RemoteUid)],
                MessageSummaryItems.UniqueId | MessageSummaryItems.Size
                | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate, token);
            // Any mismatch aborts the whole run, and the remaining messages are left untouched.
            if (headerResult.Count != 1 || !BulkMailPolicy.SameMessage(
                message.RemoteUid, headerResult[0].UniqueId.Id, message.SenderAddress,
                headerResult[0].Envelope?.From?.Mailboxes.FirstOrDefault()?.Address ?? "",
                message.Subject, headerResult[0].Envelope?.Subject, message.ReceivedAt,
                headerResult[0].InternalDate ?? headerResult[0].Envelope?.Date))
                throw new InvalidOperationException(L.Get("S1107"));
            string? exportPath = null;
            UndoMove? undo = null;
            if (action == "export")
            {
                if (headerResult.Count != 1 || headerResult[0].Size is not { } size || size > MaximumMessageBytes)
                    throw new InvalidOperationException(L.Get("S1108"));
                // Only files directly in the directory are counted. For example, 500 MiB already
                // present plus a 20 MiB message gives 520 MiB, which is over 512 MiB and throws.
                var existing = new DirectoryInfo(exportDirectory).EnumerateFiles()
                    .Sum(f => f.Length);
                if (existing + size > 512L * 1024 * 1024) throw new InvalidOperationException(L.Get("S1681"));
                // A random name avoids collisions and keeps message text out of the file path.
                exportPath = Path.Combine(exportDirectory, Guid.NewGuid().ToString("N") + ".eml");
                await using var source = await folder.GetStreamAsync(new UniqueId(message.RemoteUid), token);
                await using var target = File.Create(exportPath);
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    copied += read;
                    // The count is checked before writing, so the file never exceeds the cap even
                    // when the declared size was smaller.
                    if (copied > MaximumMessageBytes) throw new InvalidOperationException(L.Get("S1111"));
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            else
            {
                var moved = await folder.MoveToAsync(new UniqueId(message.RemoteUid), destinationFolder!, token);
                // A receipt is built only with a valid new UID and a nonzero validity, preferring
                // the one from the move result. Otherwise undo stays null and the move cannot be
                // reversed.
                if (moved != null && moved.Value.IsValid && (moved.Value.Validity > 0
                    || destinationFolder!.UidValidity > 0))
                    undo = new UndoMove(provider, folder.FullName, validity,
                        destinationFolder!.FullName, moved.Value.Validity > 0
                            ? moved.Value.Validity : destinationFolder!.UidValidity,
                        moved.Value.Id, message.SenderAddress, message.Subject, message.ReceivedAt);
            }
            // Moves report an empty path; exports report no receipt.
            await completed(message, exportPath ?? "", undo);
        }
        operation.Complete();
        // Reached only on success; on an exception the using declaration disposes the client
        // instead.
        await client.DisconnectAsync(true, token);
    }

    public async Task UndoAsync(UndoMove receipt, string password, CancellationToken token)
    {
        using var operation = AccessHistory.Begin("mail.move", receipt.Provider.AccountEmail);
        using var client = MailTlsPolicy.Configure(new ImapClient());
        await client.ConnectAsync(receipt.Provider.ImapHost, receipt.Provider.ImapPort,
            SecureSocketOptions.SslOnConnect, token);
        await YandexOAuthService.AuthenticateAsync(client, receipt.Provider,
            receipt.Provider.AccountEmail, password, token);
        if (!client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
            throw new InvalidOperationException(L.Get("S0054"));
        var source = await client.GetFolderAsync(receipt.SourceFolder, token);
        // The source is the target of this move and is opened only so its UidValidity can be
        // compared.
        await source.OpenAsync(FolderAccess.ReadOnly, token);
        if (source.UidValidity != receipt.SourceValidity)
            throw new InvalidOperationException(L.Get("S0539"));
        var destination = await client.GetFolderAsync(receipt.DestinationFolder, token);
        await destination.OpenAsync(FolderAccess.ReadWrite, token);
        if (destination.UidValidity != receipt.DestinationValidity)
            throw new InvalidOperationException(L.Get("S1053"));
        var result = await destination.FetchAsync([new UniqueId(receipt.DestinationUid)],
            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate, token);
        if (result.Count != 1 || !BulkMailPolicy.SameMessage(receipt.DestinationUid,
            result[0].UniqueId.Id, receipt.Sender,
            result[0].Envelope?.From?.Mailboxes.FirstOrDefault()?.Address ?? "",
            receipt.Subject, result[0].Envelope?.Subject, receipt.Date,
            result[0].InternalDate ?? result[0].Envelope?.Date))
            throw new InvalidOperationException(L.Get("S1085"));
        // The reverse move produces no new receipt.
        await destination.MoveToAsync(new UniqueId(receipt.DestinationUid), source, token);
        operation.Complete();
        // Runs after Complete, so a failed disconnect does not turn a finished undo into an error.
        try { await client.DisconnectAsync(true); } catch { }
    }
}
