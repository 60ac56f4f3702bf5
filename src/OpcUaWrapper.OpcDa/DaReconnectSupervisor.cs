/*
 * Keeps one OPC DA session alive by looping through connect, browse, loading the saved tag
 * selection, validating it against the browse tree, and subscribing the tags that resolved. After
 * subscribing, the loop waits until the client reports a disconnect, then treats that as a fault.
 * Each fault is logged, reported as Disconnected, and retried after a delay that doubles each time
 * up to the configured maximum. If no selection is stored, the loop ends for good.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Mapping;
using OpcUaWrapper.Core.Options;


namespace OpcUaWrapper.OpcDa;

public sealed class DaReconnectSupervisor : BackgroundService
{
    private readonly IOpcDaClient _client;
    private readonly ISelectionStore _store;
    private readonly OpcDaOptions _opts;
    private readonly ILogger<DaReconnectSupervisor> _log;
    /// <summary>
    /// Completed by the ConnectionStateChanged handler when the state becomes Disconnected, which
    /// releases the wait after subscribing.
    /// </summary>
    private TaskCompletionSource _dropped = new();

    public DaReconnectSupervisor(IOpcDaClient client, ISelectionStore store,
        IOptions<OpcDaOptions> opts, ILogger<DaReconnectSupervisor> log)
    {
        _client = client; _store = store; _opts = opts.Value; _log = log;
        _client.ConnectionStateChanged += (_, s) =>
        {
            if (s == OpcUaWrapper.Core.Domain.DaConnectionState.Disconnected) _dropped.TrySetResult();
        };
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var delay = _opts.Reconnect.InitialDelayMs;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new completion source for each attempt, so a disconnect signalled during an
                // earlier attempt cannot end this attempt's wait at once.
                _dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                await _client.ConnectAsync(ct);
                var tree = await _client.BrowseAsync(ct);
                var sel = await _store.LoadAsync(ct);
                // Breaking here stops the service from retrying; reconnecting will not make a
                // selection appear.
                if (sel is null) { _log.LogError("Selection file not found; nothing to subscribe."); break; }

                var result = SparseMirror.Validate(tree, sel);
                foreach (var m in result.MissingTags)
                    _log.LogWarning("Selected tag '{Tag}' missing from DA browse.", m);
                (_client as TitaniumAsOpcDaClient)?.RaiseSelectionValidated(result);

                await _client.SubscribeAsync(result.ResolvedTags.Select(t => new OpcUaWrapper.Core.Domain.TagId(t)), _opts.UpdateRateMs, ct);
                delay = _opts.Reconnect.InitialDelayMs; // reset after success
                // Parks the loop while the subscription runs; cancellation leaves this wait, and a
                // dropped connection leaves it as a fault.
                await _dropped.Task.WaitAsync(ct);
                throw new InvalidOperationException("DA server dropped the connection.");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "DA connection faulted. Reconnect in {Delay} ms.", delay);
                (_client as TitaniumAsOpcDaClient)?.RaiseConnectionStateChanged(
                    OpcUaWrapper.Core.Domain.DaConnectionState.Disconnected);
                try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
                // With InitialDelayMs 1000 and MaxDelayMs 30000, the waits are 1000, 2000, 4000,
                // 8000, 16000, then 30000 for every later fault.
                delay = Math.Min(delay * 2, _opts.Reconnect.MaxDelayMs);
            }
        }
    }
}
