/*
 * Publishes the DA client's connection state as a string variable and the missing-tag count from
 * selection validation as an Int32 variable, both under the OpcDaMirror folder. On host start it
 * finds that folder in the mirror node manager, then creates and registers both variables under
 * the manager's lock. Only after that does it subscribe to the DA client's events. Each handler
 * rewrites one variable's value and timestamp under the same lock and clears its change masks so
 * the update reaches UA subscribers. Stopping the host detaches both handlers.
 */
using Microsoft.Extensions.Hosting;
using Opc.Ua;
using Opc.Ua.Server;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.OpcUa;

/// <summary>
/// Exposes DA connection state and missing-tag count as UA variables under the OpcDaMirror folder.
/// </summary>
public sealed class DaConnectionStatusNode : IHostedService
{
    private readonly IOpcDaClient _da;
    private readonly UaServerHost _ua;
    private BaseDataVariableState? _stateVar;
    private BaseDataVariableState? _missingVar;

    public DaConnectionStatusNode(IOpcDaClient da, UaServerHost ua)
    {
        _da = da;
        _ua = ua;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // The cast yields null when the UA server is not running or uses another node manager;
        // then no variables are created and no events are hooked.
        var nm = _ua.Server?.NodeManager as OpcDaMirrorNodeManager;
        if (nm is null) return Task.CompletedTask;

        lock (nm.Lock)
        {
            // This id must match the root NodeId built in
            // OpcDaMirrorNodeManager.CreateAddressSpace, so this step relies on that address space
            // already existing.
            var folder = nm.FindPredefinedNode(
                new NodeId("OpcDaMirror", nm.NamespaceIndex),
                typeof(FolderState)) as FolderState;
            if (folder is null) return Task.CompletedTask;

            _stateVar = new BaseDataVariableState(folder)
            {
                NodeId = new NodeId("S:DaConnectionState", nm.NamespaceIndex),
                BrowseName = new QualifiedName("DaConnectionState", nm.NamespaceIndex),
                DisplayName = "DaConnectionState",
                DataType = DataTypeIds.String,
                ValueRank = ValueRanks.Scalar,
                Value = DaConnectionState.Disconnected.ToString(),
                StatusCode = StatusCodes.Good
            };

            _missingVar = new BaseDataVariableState(folder)
            {
                NodeId = new NodeId("S:MissingTagCount", nm.NamespaceIndex),
                BrowseName = new QualifiedName("MissingTagCount", nm.NamespaceIndex),
                DisplayName = "MissingTagCount",
                DataType = DataTypeIds.Int32,
                ValueRank = ValueRanks.Scalar,
                Value = 0,
                StatusCode = StatusCodes.Good
            };

            // AddChild links each variable under the folder for browsing, and registering it as a
            // predefined node lets the manager resolve it by NodeId.
            folder.AddChild(_stateVar);
            folder.AddChild(_missingVar);
            nm.AddPredefinedNodePublic(_stateVar);
            nm.AddPredefinedNodePublic(_missingVar);
        }

        // Subscribing after the variables exist keeps a handler from running before there is a
        // node to update.
        _da.ConnectionStateChanged += OnState;
        _da.SelectionValidated += OnValidated;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _da.ConnectionStateChanged -= OnState;
        _da.SelectionValidated -= OnValidated;
        return Task.CompletedTask;
    }

    private void OnState(object? s, DaConnectionState state)
    {
        // The null checks cover a start that returned early, and the lock serialises this update
        // with other access to the manager's nodes.
        if (_stateVar is null) return;
        var nm = _ua.Server?.NodeManager as OpcDaMirrorNodeManager;
        if (nm is null) return;
        lock (nm.Lock)
        {
            _stateVar.Value = state.ToString();
            _stateVar.Timestamp = DateTime.UtcNow;
            _stateVar.ClearChangeMasks(nm.SystemContext, false);
        }
    }

    private void OnValidated(object? s, SelectionValidationResult r)
    {
        if (_missingVar is null) return;
        var nm = _ua.Server?.NodeManager as OpcDaMirrorNodeManager;
        if (nm is null) return;
        lock (nm.Lock)
        {
            // Only the count is exposed, not the tag names; for example, three missing tags
            // publish the value 3.
            _missingVar.Value = r.MissingTags.Count;
            _missingVar.Timestamp = DateTime.UtcNow;
            _missingVar.ClearChangeMasks(nm.SystemContext, false);
        }
    }
}
