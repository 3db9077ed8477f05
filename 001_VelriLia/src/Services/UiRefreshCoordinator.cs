namespace VelriLia.Services;

/// <summary>
/// Runs UI refreshes on the dispatcher and collapses simultaneous requests. Background data events
/// may arrive while the previous rebuild is awaiting service reads; the overlap is deferred until
/// the active refresh finishes, when it runs at most once more. Navigation transitions bypass this
/// queue through another coordinator instance, so user navigation can proceed independently while
/// background updates keep their deferred behaviour.
/// </summary>
public sealed class UiRefreshCoordinator
{
    private readonly Func<Func<Task>,Task> _dispatch;
    private readonly Func<bool> _canRefresh;
    private readonly Func<Task> _refresh;
    private bool _running;
    private bool _pending;

    public UiRefreshCoordinator(Func<Func<Task>,Task> dispatch,Func<bool> canRefresh,Func<Task> refresh)
    {
        _dispatch=dispatch;
        _canRefresh=canRefresh;
        _refresh=refresh;
    }

    public Task RequestAsync()=>_dispatch(RunAsync);

    private async Task RunAsync()
    {
        // Requests made while refreshing is not allowed are dropped, not deferred.
        if(!_canRefresh())return;
        if(_running)
        {
            // Any number of overlapping requests set one flag, so they produce at most one extra
            // refresh.
            _pending=true;
            return;
        }

        _running=true;
        try
        {
            do
            {
                // Cleared before the await, so a request arriving during this refresh triggers
                // another loop pass.
                _pending=false;
                if(!_canRefresh())break;
                await _refresh();
            }while(_pending);
        }
        finally
        {
            // Reset even if refresh throws, so later requests are not locked out.
            _running=false;
            _pending=false;
        }
    }
}
