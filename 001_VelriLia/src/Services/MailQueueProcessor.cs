using System.Collections.Concurrent;
using System.Text.Json;
using MimeKit.Utils;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Carries queued mail operations (MailOperationQueueService) out on the server. A success
/// removes the operation; a failure records the error and leaves it for a later retry. Read marks
/// are sent in batches, one IMAP session per account and folder.
/// </summary>
public sealed class MailQueueProcessor
{
    /// <summary>
    /// One run per account at a time, shared by every processor instance, so a retry never
    /// overlaps the first attempt of the same operation.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> AccountGates = new(StringComparer.OrdinalIgnoreCase);
    private readonly MailOperationQueueService _queue = new();
    private readonly MailOperationService _operations = new();
    private readonly MailCacheService _cache = new();
    private readonly MailCredentialService _credentials = new();
    private CancellationTokenSource? _readFlush;

    public sealed record SendPayload(
        string MessageId, string To, string Cc, string Bcc, string Subject, string Body, string? Html,
        List<OutgoingAttachment> Attachments, MailOperationService.RelatedMessageKind? Kind,
        string SourceFolderId, uint SourceRemoteUid, string SourceSenderAddress, string SourceSenderName, string SourceSubject);

    public static SendPayload CreateSendPayload(string to, string cc, string bcc, string subject, string body,
        IReadOnlyList<OutgoingAttachment> attachments, MailMessageSummary? source,
        MailOperationService.RelatedMessageKind? kind, string? html) =>
        new(MimeUtils.GenerateMessageId(), to, cc, bcc, subject, body, string.IsNullOrEmpty(html) ? null : html,
            attachments.ToList(), source is null ? null : kind,
            source?.FolderId ?? "", source?.RemoteUid ?? 0, source?.SenderAddress ?? "", source?.SenderName ?? "", source?.Subject ?? "");

    /// <summary>
    /// Runs every operation that is due: read marks first, in batches, then the rest in queue
    /// order. Accounts waiting for a new login or a network back-off are left for later.
    /// </summary>
    public async Task ProcessDueAsync(CancellationToken token = default)
    {
        await FlushReadsAsync(token);
        foreach (var operation in await _queue.GetDueAsync(100))
        {
            token.ThrowIfCancellationRequested();
            if (operation.OperationType == MailOperationTypes.MarkRead
                || !MailAccountHealth.CanProcess(operation.ProviderKey + ":" + operation.AccountEmail)) continue;
            await ProcessOneAsync(operation.Id, null, token);
        }
    }

    /// <summary>
    /// Runs one queued operation now. True when it is done (or no longer queued); false when it
    /// failed and stays queued. Cancellation through token is rethrown.
    /// </summary>
    public async Task<bool> ProcessOneAsync(string id, IProgress<double>? progress = null, CancellationToken token = default)
    {
        var operation = await _queue.GetAsync(id);
        if (operation is null) return true;
        if (operation.OperationType == MailOperationTypes.MarkRead)
            return await RunReadBatchAsync([operation], token);
        var gate = AccountGates.GetOrAdd(operation.AccountEmail, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            // Another run may have finished it while this one waited.
            operation = await _queue.GetAsync(id);
            if (operation is null) return true;
            var (provider, password) = await CredentialsAsync(operation);
            await ExecuteAsync(operation, provider, password, progress, token);
            await _queue.CompleteAsync(id);
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            await _queue.FailAsync(id, await ErrorLogService.LogAsync(exception, "mail.queue." + operation.OperationType, operation.AccountEmail, false));
            return false;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Collects read marks for a moment and then sends them together; a newer request restarts
    /// the wait.
    /// </summary>
    public void RequestReadFlush(CancellationToken token)
    {
        var flush = new CancellationTokenSource();
        Interlocked.Exchange(ref _readFlush, flush)?.Cancel();
        _ = Task.Run(async () =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, flush.Token);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), linked.Token);
                await FlushReadsAsync(linked.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { await ErrorLogService.LogAsync(exception, "mail.queue.read-flush", null, false); }
        });
    }

    private async Task FlushReadsAsync(CancellationToken token)
    {
        var due = await _queue.GetDueAsync(500, readOnly: true);
        foreach (var batch in due.GroupBy(operation => (operation.AccountEmail, operation.ProviderKey, operation.FolderId, operation.UidValidity)))
        {
            token.ThrowIfCancellationRequested();
            if (MailAccountHealth.CanProcess(batch.Key.ProviderKey + ":" + batch.Key.AccountEmail))
                await RunReadBatchAsync(batch.ToList(), token);
        }
    }

    /// <summary>
    /// Marks the UIDs of operations that share account, folder and UIDVALIDITY as read in one
    /// session, then clears them from the queue and the cache's pending state.
    /// </summary>
    private async Task<bool> RunReadBatchAsync(IReadOnlyList<PendingMailOperation> batch, CancellationToken token)
    {
        var first = batch[0];
        var gate = AccountGates.GetOrAdd(first.AccountEmail, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            // A folder that was never synced has no UIDVALIDITY, so its UIDs cannot be trusted.
            if (first.UidValidity == 0) throw new MailMailboxChangedException();
            var uids = batch.Select(operation => operation.RemoteUid).Distinct().ToArray();
            var (provider, password) = await CredentialsAsync(first);
            await _operations.MarkFolderReadAsync(provider, first.AccountEmail, password, first.FolderId,
                new MailOperationService.FolderReadRequest(first.UidValidity, uids.Max(), null, uids), token);
            await _queue.CompleteReadFlagsAsync(first.AccountEmail, first.FolderId, uids, first.UidValidity);
            await _cache.CompleteMarkAsReadAsync(first.AccountEmail, first.FolderId, uids);
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            var error = await ErrorLogService.LogAsync(exception, "mail.queue.mark-read", first.AccountEmail, false);
            foreach (var operation in batch) await _queue.FailAsync(operation.Id, error);
            return false;
        }
        finally { gate.Release(); }
    }

    private async Task ExecuteAsync(PendingMailOperation operation, MailProviderSettings provider, string password,
        IProgress<double>? progress, CancellationToken token)
    {
        string email = operation.AccountEmail;
        if (operation.OperationType is MailOperationTypes.Move or MailOperationTypes.Spam or MailOperationTypes.Delete)
        {
            // The folder was renumbered since the operation was queued, so its UID may now name
            // another message.
            var state = await _cache.GetSyncStateAsync(email, operation.FolderId);
            if (operation.UidValidity != 0 && state is not null && state.UidValidity != operation.UidValidity)
                throw new MailMailboxChangedException();
        }
        switch (operation.OperationType)
        {
            case MailOperationTypes.Move:
                var destination = MailFolderIds.TryGetServer(operation.DestinationFolder, out _, out var fullName) ? fullName : operation.DestinationFolder;
                await _operations.MoveAsync(provider, email, password, operation.FolderId, operation.RemoteUid, destination, token);
                break;
            case MailOperationTypes.Spam:
                await _operations.MoveToSpamAsync(provider, email, password, operation.FolderId, operation.RemoteUid, token);
                break;
            case MailOperationTypes.Delete:
                await _operations.DeleteAsync(provider, email, password, operation.FolderId, operation.RemoteUid, token);
                break;
            case "mark-folder-read":
                var request = JsonSerializer.Deserialize<MailOperationService.FolderReadRequest>(operation.PayloadJson)
                    ?? throw new InvalidDataException(L.Get("S1750"));
                await _operations.MarkFolderReadAsync(provider, email, password, operation.FolderId, request, token);
                var marked = request.SelectedUids ?? (await _cache.GetPendingMarkAsReadUidsAsync(email, operation.FolderId))
                    .Where(uid => uid <= request.MaximumUid).ToArray();
                await _cache.CompleteMarkAsReadAsync(email, operation.FolderId, marked);
                break;
            case MailOperationTypes.Send:
                await SendAsync(provider, email, password, JsonSerializer.Deserialize<SendPayload>(operation.PayloadJson)
                    ?? throw new InvalidDataException(L.Get("S1750")), progress, token);
                break;
            default:
                throw new InvalidOperationException(L.Get("S1750"));
        }
    }

    private Task SendAsync(MailProviderSettings provider, string email, string password, SendPayload payload,
        IProgress<double>? progress, CancellationToken token)
    {
        if (payload.Kind is not { } kind || payload.SourceRemoteUid == 0)
            return _operations.SendNewAsync(provider, email, password, payload.To, payload.Cc, payload.Bcc, payload.Subject,
                payload.Body, payload.Attachments, progress, token, payload.MessageId, payload.Html);
        // Replies and forwards fetch the original again by folder and UID.
        var source = new MailMessageSummary
        {
            Id = Guid.NewGuid(), AccountEmail = email, FolderId = payload.SourceFolderId, RemoteUid = payload.SourceRemoteUid,
            SenderName = payload.SourceSenderName, SenderAddress = payload.SourceSenderAddress, Subject = payload.SourceSubject,
            Preview = "", Body = "", ReceivedAt = DateTimeOffset.UtcNow, AvatarColor = provider.AvatarColor,
            ProviderName = provider.ProviderName, ProviderColor = provider.ProviderColor
        };
        return _operations.SendRelatedAsync(provider, email, password, payload.To, payload.Cc, payload.Bcc, payload.Subject,
            payload.Body, source, kind, payload.Attachments, progress, token, payload.MessageId, payload.Html);
    }

    private async Task<(MailProviderSettings Provider, string Password)> CredentialsAsync(PendingMailOperation operation)
    {
        var provider = MailProviders.Get(operation.ProviderKey) with { AccountEmail = operation.AccountEmail };
        var password = await _credentials.GetPasswordAsync(provider);
        return string.IsNullOrWhiteSpace(password) ? throw new InvalidOperationException(L.Get("S1169")) : (provider, password);
    }
}
