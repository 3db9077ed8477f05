/*
 * Keeps one IMAP connection open for one folder and calls the mailboxChanged callback, with a
 * full-or-incremental flag, when the folder's count, flags or vanished set change. Start runs
 * RunAsync on the thread pool under a new cancellation source, and StopAsync cancels that source
 * and the current IDLE wait, then awaits the worker. Each RunAsync attempt waits for the network,
 * checks the account, connects, opens the folder read-only and reconciles if needed. It then
 * alternates IDLE waits with timed NOOP polls until the connection drops. Failures end the worker,
 * reconnect after a fixed Yandex rotation delay, or back off; _worker and _idleDone are swapped
 * under _stateLock.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Long-lived IMAP connection dedicated to IDLE notifications for one folder.
/// It forwards wakeups to the mailbox synchronizer.
/// </summary>
public sealed class ImapIdleService : IAsyncDisposable
{
    /// <summary>
    /// Start, StopAsync and the worker take this lock when swapping _worker, _serviceCancellation
    /// and _idleDone.
    /// </summary>
    private readonly object _stateLock = new();
    private CancellationTokenSource? _serviceCancellation;
    /// <summary>
    /// Token source of the IDLE wait in progress, published so StopAsync can end it; null between
    /// waits.
    /// </summary>
    private CancellationTokenSource? _idleDone;
    private Task? _worker;
    /// <summary>
    /// 1 while an authenticated session is up and 0 otherwise; it is an int so it can be used with
    /// Volatile, and it is reset in the attempt's finally block.
    /// </summary>
    private int _connected;

    // Seams for deterministic lifecycle tests.
    internal TimeProvider Clock { get; set; } = TimeProvider.System;
    /// <summary>
    /// Used for poll waits, the rotation delay and failure backoff, so tests can replace the real
    /// wait.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;
    public bool IsConnected => Volatile.Read(ref _connected) != 0;

    public void Start(
        MailProviderSettings provider,
        string folderId,
        string email,
        string appPassword,
        Func<ImapClient, bool, CancellationToken, Task> mailboxChanged)
    {
        // The with expression yields a new settings record carrying the trimmed, lower-cased
        // address, so the caller's record is not modified.
        provider = provider with { AccountEmail = email.Trim().ToLowerInvariant() };
        lock (_stateLock)
        {
            // A running worker makes Start a no-op, so a second Start opens no second connection;
            // a finished worker, for example one that returned after an authentication failure, is
            // replaced.
            if (_worker is { IsCompleted: false }) return;
            _serviceCancellation?.Dispose();
            _serviceCancellation = new CancellationTokenSource();
            // The token is captured inside the lock, so the new worker observes its own source
            // even if Start is called again later.
            var token = _serviceCancellation.Token;
            _worker = Task.Run(() => RunAsync(provider, folderId, email, appPassword, mailboxChanged, token));
        }
    }

    public async Task StopAsync()
    {
        Task? worker;
        lock (_stateLock)
        {
            // Cancelling _idleDone ends the current IDLE, and cancelling the service token ends
            // every wait and makes RunAsync return.
            _idleDone?.Cancel();
            _serviceCancellation?.Cancel();
            worker = _worker;
        }
        if (worker != null)
        {
            // Cancellation from the worker is swallowed; any other exception reaches the caller.
            try { await worker; }
            catch (OperationCanceledException) { }
        }
        lock (_stateLock)
        {
            // _worker is cleared only if no later Start replaced it, so a newer worker is not
            // forgotten.
            if (ReferenceEquals(_worker, worker)) _worker = null;
        }
    }

    private async Task RunAsync(
        MailProviderSettings provider,
        string folderId,
        string email,
        string appPassword,
        Func<ImapClient, bool, CancellationToken, Task> mailboxChanged,
        CancellationToken cancellationToken)
    {
        // Both objects outlive each connection: recovery tracks health, polling mode and backoff,
        // and reconcileState records a connection failure so the next session reconciles.
        var recovery = new MailIdleRecoveryPolicy();
        var reconcileState = new MailReconnectReconcileState();
        // Key for this folder's connection state in MailNetworkRecovery; the same string is also
        // built inline at the other recovery calls.
        var recoveryKey = provider.AccountId + ":idle:" + folderId;
        // Yandex is not probed with NOOP right after login.
        var verifyWithNoOp = !provider.Key.Equals("yandex", StringComparison.OrdinalIgnoreCase);
        // Count seen when the previous session ended; it is null before the first session, so that
        // session reconciles only when reconcileState requires it.
        int? lastObservedCount = null;
        // Deadline for the periodic full reconcile; it moves forward each time a full reconcile
        // runs.
        var nextPeriodicReconcile = Clock.GetUtcNow() + MailIdleRecoveryPolicy.FullReconcileInterval;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Zero until the connection succeeds, so the finally block reports a disconnect
                // only for sessions that actually connected.
                var idleConnectedAt = 0L;
                // Starts as true, so any exit that does not clear it is reported as a failed
                // connection.
                var idleConnectionFailed = true;
                var idleConnectionRotated = false;
                // True only while a Yandex poll NOOP is running, so the catch block can recognise
                // an expected connection rotation.
                var yandexNoOpInProgress = false;
                try
                {
                    await MailNetworkRecovery.WaitForNetworkAsync(
                        provider.AccountId + ":idle:" + folderId, cancellationToken);
                    MailAccountHealth.Check(provider, email, appPassword);
                    var session = new ImapClient(ImapDiagnostics.Logger(provider, "idle"));
                    // Per-command timeout in milliseconds.
                    session.Timeout = 30_000;
                    using var client = MailTlsPolicy.Configure(session);
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    using (var audit = AccessHistory.Begin("mail.connect", email))
                    {
                        // Connect and authentication must finish within 20 seconds; the linked
                        // source still honours service cancellation.
                        connect.CancelAfter(TimeSpan.FromSeconds(20));
                        try
                        {
                            await client.ConnectAsync(provider.ImapHost, provider.ImapPort, SecureSocketOptions.SslOnConnect, connect.Token);
                            await YandexOAuthService.AuthenticateAsync(client, provider, email, appPassword, connect.Token, false);
                            Volatile.Write(ref _connected, 1);
                            idleConnectedAt = ImapDiagnostics.IdleConnected(provider);
                            audit.Complete();
                        }
                        catch (Exception exception) when (MailConnectionRecovery.IsConnectionCancellation(exception, cancellationToken, connect.Token))
                        {
                            throw MailConnectionRecovery.ConnectionCancellation(exception, cancellationToken);
                        }
                    }
                    var inbox = GetFolder(client, folderId);
                    await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken);

                    var observedCount = inbox.Count;
                    // Reconciles after a failed connection or when the count moved between
                    // sessions. With a last count of 120, a new count of 118 forces a full
                    // reconcile, while 125 is incremental unless reconcileState demands full; on
                    // the first session, 0 is used, so the shrink test is false.
                    if (reconcileState.RequiresReconcile
                        || (lastObservedCount.HasValue && observedCount != lastObservedCount.Value))
                    {
                        var forceFullReconcile = reconcileState.RequiresFullReconcile
                            || observedCount < (lastObservedCount ?? 0);
                        await mailboxChanged(client, forceFullReconcile, cancellationToken);
                        reconcileState.Synchronized();
                        if (forceFullReconcile)
                        {
                            nextPeriodicReconcile = Clock.GetUtcNow() + MailIdleRecoveryPolicy.FullReconcileInterval;
                        }
                    }
                    // The NOOP after login confirms the session works, except for Yandex.
                    if (verifyWithNoOp) await client.NoOpAsync(cancellationToken);
                    MailNetworkRecovery.Success(recoveryKey);
                    recovery.Healthy(Clock.GetUtcNow());

                    // The count is re-read after reconcile and NOOP, so later shrink checks
                    // compare against the current server state.
                    observedCount = inbox.Count;
                    lastObservedCount = observedCount;
                    var supportsIdle = MailIdleRecoveryPolicy.ShouldUseIdle(
                        provider.Key,
                        client.Capabilities.HasFlag(ImapCapabilities.Idle));
                    var unsupportedIdlePollInterval = provider.Key.Equals("yandex", StringComparison.OrdinalIgnoreCase)
                        ? MailIdleRecoveryPolicy.YandexPollInterval
                        : MailIdleRecoveryPolicy.PollInterval;
                    while (!cancellationToken.IsCancellationRequested && client.IsConnected)
                    {
                        MailAccountHealth.Check(provider, email, appPassword);
                        // Even when IDLE is available, the policy can switch to polling, which
                        // then uses PollInterval; without IDLE, Yandex uses its own interval.
                        var shouldPoll = recovery.Polling(Clock.GetUtcNow());
                        var mailboxHasChanges = false;
                        var requiresFullReconcile = false;
                        if (!supportsIdle || shouldPoll)
                        {
                            await Delay(
                                supportsIdle ? MailIdleRecoveryPolicy.PollInterval : unsupportedIdlePollInterval,
                                cancellationToken);
                            var pollRequiresFullReconcile = false;
                            var pollDetectedChanges = false;
                            // The handlers only set locals. A count below observedCount means
                            // messages were removed, which calls for a full reconcile.
                            void PollChanged(object? sender, EventArgs args)
                            {
                                if (inbox.Count < observedCount)
                                    pollRequiresFullReconcile = true;
                                pollDetectedChanges = true;
                            }
                            void PollFlagsChanged(object? sender, MessageFlagsChangedEventArgs args)
                            {
                                pollDetectedChanges = true;
                            }
                            void PollMessagesVanished(object? sender, MessagesVanishedEventArgs args)
                            {
                                pollRequiresFullReconcile = true;
                                pollDetectedChanges = true;
                            }
                            // The handlers are attached only for the NOOP, because the server's
                            // replies to it raise these events.
                            inbox.CountChanged += PollChanged;
                            inbox.MessageFlagsChanged += PollFlagsChanged;
                            inbox.MessagesVanished += PollMessagesVanished;
                            try
                            {
                                // An exception thrown while this is true can be classified as an
                                // expected Yandex rotation in the catch block.
                                yandexNoOpInProgress = provider.Key
                                    .Equals("yandex", StringComparison.OrdinalIgnoreCase);
                                await client.NoOpAsync(cancellationToken);
                                yandexNoOpInProgress = false;
                            }
                            finally
                            {
                                // Detaching in finally stops handlers from piling up across polls,
                                // including when the NOOP throws.
                                inbox.CountChanged -= PollChanged;
                                inbox.MessageFlagsChanged -= PollFlagsChanged;
                                inbox.MessagesVanished -= PollMessagesVanished;
                            }
                            // Forces a full reconcile once the periodic deadline passes, even if
                            // the poll saw no change.
                            var forceFullReconcile = Clock.GetUtcNow() >= nextPeriodicReconcile;
                            if (pollDetectedChanges || forceFullReconcile)
                            {
                                await mailboxChanged(
                                    client,
                                    pollRequiresFullReconcile || forceFullReconcile,
                                    cancellationToken);
                                if (forceFullReconcile)
                                {
                                    nextPeriodicReconcile = Clock.GetUtcNow()
                                        + MailIdleRecoveryPolicy.FullReconcileInterval;
                                }
                            }
                            ImapDiagnostics.IdleCycle(provider, true, pollDetectedChanges);
                            MailNetworkRecovery.Success(recoveryKey);
                            recovery.Healthy(Clock.GetUtcNow());
                            observedCount = inbox.Count;
                            lastObservedCount = observedCount;
                            // Skips the IDLE branch; the next pass decides again between polling
                            // and IDLE.
                            continue;
                        }
                        // The source cancels itself after IdleRenewalInterval, so IDLE is renewed
                        // regularly, and the event handlers cancel it early on any change.
                        using var idleDone = new CancellationTokenSource(MailIdleRecoveryPolicy.IdleRenewalInterval);
                        // Published so StopAsync can end this wait.
                        lock (_stateLock)
                        {
                            _idleDone = idleDone;
                        }
                        // Outer cancellation (deactivation) reaches this wait; cancelling
                        // only idleDone lets us report the mailbox change to the service.
                        void IdleCountChanged(object? sender, EventArgs args)
                        {
                            if (inbox.Count < observedCount) requiresFullReconcile = true;
                            observedCount = inbox.Count;
                            mailboxHasChanges = true;
                            idleDone.Cancel();
                        }
                        void IdleFlagsChanged(object? sender, MessageFlagsChangedEventArgs args)
                        {
                            mailboxHasChanges = true;
                            idleDone.Cancel();
                        }
                        void IdleMessagesVanished(object? sender, MessagesVanishedEventArgs args)
                        {
                            requiresFullReconcile = true;
                            mailboxHasChanges = true;
                            idleDone.Cancel();
                        }
                        inbox.CountChanged += IdleCountChanged;
                        inbox.MessageFlagsChanged += IdleFlagsChanged;
                        inbox.MessagesVanished += IdleMessagesVanished;
                        try
                        {
                            // Cancelling idleDone ends IDLE normally, so the method returns; the
                            // service token aborts it and surfaces as cancellation.
                            await client.IdleAsync(idleDone.Token, cancellationToken);
                            if (verifyWithNoOp) await client.NoOpAsync(cancellationToken);
                            ImapDiagnostics.IdleCycle(provider, false, mailboxHasChanges);
                            MailNetworkRecovery.Success(provider.AccountId + ":idle:" + folderId);
                            recovery.Healthy(Clock.GetUtcNow());
                        }
                        finally
                        {
                            lock (_stateLock)
                            {
                                // _idleDone is cleared only if it still holds this wait's source.
                                if (ReferenceEquals(_idleDone, idleDone)) _idleDone = null;
                            }
                            inbox.CountChanged -= IdleCountChanged;
                            inbox.MessageFlagsChanged -= IdleFlagsChanged;
                            inbox.MessagesVanished -= IdleMessagesVanished;
                        }
                        // Reconcile runs only after IdleAsync has returned, because the callback
                        // must use the client outside the IDLE command; the handlers only record
                        // what changed.
                        if (mailboxHasChanges && !cancellationToken.IsCancellationRequested)
                        {
                            await Task.Delay(250, cancellationToken);
                            await mailboxChanged(client, requiresFullReconcile, cancellationToken);
                            observedCount = inbox.Count;
                            lastObservedCount = observedCount;
                        }
                    }
                    // Leaving the inner loop without cancellation means the connection dropped;
                    // throwing sends this to the generic catch as a failure, which triggers
                    // reconnect and reconcile.
                    idleConnectionFailed = !cancellationToken.IsCancellationRequested;
                    if (!cancellationToken.IsCancellationRequested)
                        throw new ServiceNotConnectedException("IMAP session closed");
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    idleConnectionFailed = false;
                    return;
                }
                catch (MailReauthorizationRequiredException)
                {
                    return;
                }
                catch (AuthenticationException exception)
                {
                    // A rejected login marks the account, logs with a report offer, and stops the
                    // worker instead of retrying.
                    MailAccountHealth.Rejected(provider, email, appPassword);
                    await ErrorLogService.LogAsync(
                        exception, "mail.idle." + provider.Key + "." + folderId, offerReport: true);
                    return;
                }
                catch (Exception exception)
                {
                    await ImapDiagnostics.ProtocolFailureAsync(provider, "idle", exception);
                    // Makes the next session reconcile whatever was missed while disconnected.
                    reconcileState.ConnectionFailed();
                    // An expected Yandex rotation reconnects after a fixed delay without backoff
                    // and is not reported as a failed connection.
                    if (MailIdleRecoveryPolicy.IsExpectedYandexRotation(
                        provider.Key, yandexNoOpInProgress, exception))
                    {
                        idleConnectionFailed = false;
                        idleConnectionRotated = true;
                        MailNetworkRecovery.Success(recoveryKey);
                        await Delay(
                            MailIdleRecoveryPolicy.YandexRotationDelay,
                            cancellationToken);
                        continue;
                    }
                    // Non-transient errors are logged with a report offer and end the worker.
                    if (!MailConnectionRecovery.IsTransient(exception))
                    {
                        await ErrorLogService.LogAsync(
                            exception, "mail.idle." + provider.Key + "." + folderId, offerReport: true);
                        return;
                    }
                    await MailNetworkRecovery.FailureAsync(provider.AccountId + ":idle:" + folderId, exception);
                    await ErrorLogService.LogAsync(
                        exception, "mail.idle." + provider.Key + "." + folderId, offerReport: false);
                    // Backoff comes from the recovery policy, with a random value in [0, 1) as
                    // input.
                    await Delay(
                        recovery.Failed(Clock.GetUtcNow(), Random.Shared.NextDouble()),
                        cancellationToken);
                }
                finally
                {
                    // Runs on every exit from an attempt, so IsConnected is false between
                    // sessions.
                    Volatile.Write(ref _connected, 0);
                    if (idleConnectedAt != 0)
                    {
                        ImapDiagnostics.IdleDisconnected(
                            provider, idleConnectedAt, idleConnectionFailed, idleConnectionRotated);
                    }
                }
            }
        }
        finally
        {
            // Clears this key's failure state when the worker ends for any reason.
            MailNetworkRecovery.Success(recoveryKey);
        }
    }

    private static IMailFolder GetFolder(ImapClient client, string folderId)
        => ImapFolderResolver.Resolve(client, folderId);

    /// <summary>
    /// Stops the worker before disposing its cancellation source; the field is not set to null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _serviceCancellation?.Dispose();
    }
}
