/*
 * Forwards each batch of DA value changes into the UA address space by handing every TagValue to
 * the mirror node manager's PublishValue. It subscribes when the host starts and unsubscribes when
 * it stops, and a batch that arrives while no mirror node manager is available is dropped without
 * logging.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.OpcUa;

/// <summary>
/// Bridges DA tag-value updates into the UA address space's predefined variables.
/// </summary>
public sealed class DaToUaSubscriptionBridge : IHostedService
{
    private readonly IOpcDaClient _da;
    private readonly UaServerHost _ua;
    private readonly ILogger<DaToUaSubscriptionBridge> _log;

    public DaToUaSubscriptionBridge(IOpcDaClient da, UaServerHost ua, ILogger<DaToUaSubscriptionBridge> log)
    {
        _da = da;
        _ua = ua;
        _log = log;
    }

    public Task StartAsync(CancellationToken ct)
    {
        _da.DataChanged += OnDataChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _da.DataChanged -= OnDataChanged;
        return Task.CompletedTask;
    }

    private void OnDataChanged(object? sender, IReadOnlyList<TagValue> values)
    {
        var nm = _ua.Server?.NodeManager as OpcDaMirrorNodeManager;
        if (nm is null) return;
        foreach (var v in values)
            nm.PublishValue(v);
        // The count includes values whose ItemId has no UA variable, because PublishValue ignores
        // those silently.
        _log.LogDebug("Bridged {Count} DA value(s) to UA.", values.Count);
    }
}
