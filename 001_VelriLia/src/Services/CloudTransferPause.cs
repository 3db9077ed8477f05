/*
 * Lets transfer loops wait while paused. Pause creates a pending task, WaitAsync awaits it or
 * returns at once when not paused, and Resume completes it so every waiter continues.
 */
namespace VelriLia.Services;

/// <summary>
/// Shared cooperative pause for transfers.
/// </summary>
public sealed class CloudTransferPause
{
    readonly object _gate = new();
    TaskCompletionSource? _resume;

    public bool IsPaused { get { lock (_gate) return _resume is not null; } }

    public void Pause()
    {
        lock (_gate) _resume ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? waiting;
        lock (_gate)
        {
            waiting = _resume;
            _resume = null;
        }
        // Completing outside the lock, with asynchronous continuations, keeps waiters from running
        // inside Resume.
        waiting?.TrySetResult();
    }

    public async Task WaitAsync(CancellationToken token)
    {
        Task? pause;
        lock (_gate) pause = _resume?.Task;
        if (pause != null) await pause.WaitAsync(token);
    }
}
