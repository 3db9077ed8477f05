// Stands in for the Windows app host's UI thread (the WinUI DispatcherQueue): one thread runs posted
// work, delayed work and timers in order, and is MAUI's dispatcher and await context there.
using Microsoft.Maui.Dispatching;

namespace VelriLia.WindowsHost;

public sealed class UiLoop : SynchronizationContext
{
    private readonly object _gate = new();
    private readonly Queue<Action> _queue = new();
    private readonly PriorityQueue<Action, (DateTime At, long Order, bool Tick)> _delayed = new();
    private long _order;
    private bool _stopped;
    private DateTime _lastWork = DateTime.UtcNow;

    public UiLoop()
    {
        Dispatcher = new UiDispatcher(this);
        Thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        Thread.Start();
    }

    public Thread Thread { get; }
    public IDispatcher Dispatcher { get; }
    public bool IsCurrent => Thread.CurrentThread == Thread;
    /// <summary>Runs on the UI thread each time the queue runs dry after work (the platform's layout pass).</summary>
    public event Action? Idle;
    public event Action<Exception>? Unhandled;

    public void Post(Action action)
    {
        lock (_gate) { _queue.Enqueue(action); Monitor.PulseAll(_gate); }
    }

    /// <summary>A timer's tick (<paramref name="tick"/>) is not work a command waits for: a running animation does not hold it up.</summary>
    public void PostDelayed(TimeSpan delay, Action action, bool tick = false)
    {
        lock (_gate) { _delayed.Enqueue(action, (DateTime.UtcNow + delay, _order++, tick)); Monitor.PulseAll(_gate); }
    }

    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (IsCurrent) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits until no work has run for <paramref name="quiet"/>, at most <paramref name="limit"/>.</summary>
    public void Settle(TimeSpan quiet, TimeSpan limit)
    {
        var end = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < end)
        {
            Thread.Sleep(20);
            lock (_gate)
                if (_queue.Count == 0 && DateTime.UtcNow - _lastWork >= quiet
                    && !_delayed.UnorderedItems.Any(d => !d.Priority.Tick && d.Priority.At <= DateTime.UtcNow + quiet)) return;
        }
    }

    public void Stop()
    {
        lock (_gate) { _stopped = true; Monitor.PulseAll(_gate); }
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        var ranWork = false;
        var onlyTicks = true;
        while (true)
        {
            Action? next = null;
            var tick = false;
            lock (_gate)
            {
                while (next is null)
                {
                    if (_stopped) return;
                    if (_queue.Count > 0) { next = _queue.Dequeue(); break; }
                    if (_delayed.TryPeek(out _, out var due) && due.At <= DateTime.UtcNow) { _delayed.TryDequeue(out next, out due); tick = due.Tick; break; }
                    if (ranWork) break;
                    var wait = _delayed.TryPeek(out _, out due) ? due.At - DateTime.UtcNow : Timeout.InfiniteTimeSpan;
                    Monitor.Wait(_gate, wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
                }
            }
            if (next is null) { ranWork = false; Execute(() => Idle?.Invoke(), onlyTicks); onlyTicks = true; continue; }
            ranWork = true;
            onlyTicks &= tick;
            Execute(next, tick);
        }
    }

    private void Execute(Action action, bool tick = false)
    {
        try { action(); }
        catch (Exception ex) { Unhandled?.Invoke(ex); }
        finally { if (!tick) lock (_gate) _lastWork = DateTime.UtcNow; }
    }

    private sealed class UiDispatcher(UiLoop loop) : IDispatcher
    {
        public bool IsDispatchRequired => !loop.IsCurrent;
        public bool Dispatch(Action action) { loop.Post(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { loop.PostDelayed(delay, action); return true; }
        public IDispatcherTimer CreateTimer() => new UiTimer(loop);
    }

    private sealed class UiTimer(UiLoop loop) : IDispatcherTimer
    {
        private long _generation;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            var generation = Interlocked.Increment(ref _generation);
            IsRunning = true;
            Schedule(generation);
        }

        public void Stop() { Interlocked.Increment(ref _generation); IsRunning = false; }

        private void Schedule(long generation) => loop.PostDelayed(Interval, () =>
        {
            if (generation != Interlocked.Read(ref _generation)) return;
            if (!IsRepeating) IsRunning = false;
            else Schedule(generation);
            Tick?.Invoke(this, EventArgs.Empty);
        }, tick: true);
    }
}

/// <summary>Hands out the UI thread's dispatcher on the UI thread and none elsewhere, as WinUI does.</summary>
public sealed class UiDispatcherProvider(UiLoop loop) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => loop.IsCurrent ? loop.Dispatcher : null;
}
