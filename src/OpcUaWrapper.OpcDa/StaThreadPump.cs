using System.Collections.Concurrent;


namespace OpcUaWrapper.OpcDa;

/// <summary>
/// Dedicated STA thread with a work queue. All calls into the TitaniumAS OPC wrapper
/// go through this pump so COM apartment rules are satisfied.
/// </summary>
internal sealed class StaThreadPump : IAsyncDisposable
{
    private readonly Thread _thread;
    /// <summary>
    /// Work items run strictly in the order added, one at a time, on the STA thread.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly CancellationTokenSource _cts = new();

    public StaThreadPump(string name)
    {
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.TrySetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            // Cancelling the token stops the loop even if queued items remain; those tasks never
            // complete.
            foreach (var work in _queue.GetConsumingEnumerable(_cts.Token))
            {
                // Swallowed here because InvokeAsync wraps every item and routes its exception to
                // the caller's task.
                try { work(); }
                catch (Exception) { /* re-throw delivered via TCS in caller path */ }
            }
        }
        catch (OperationCanceledException) { }
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        // Continuations run off the STA thread so callers never execute their follow-up code
        // inside the pump.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try { tcs.TrySetResult(func()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    public Task InvokeAsync(Action action) => InvokeAsync<object?>(() => { action(); return null; });

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _queue.CompleteAdding();
        // Join is bounded to 5 s and run on a pool thread so disposal cannot block the caller
        // indefinitely.
        await Task.Run(() => _thread.Join(TimeSpan.FromSeconds(5)));
        _queue.Dispose();
        _cts.Dispose();
    }
}
