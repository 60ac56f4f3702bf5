/*
 * Connects to one OPC DA server through the TitaniumAS library and exposes it through
 * IOpcDaClient. Every server and group call is queued onto one STA pump thread, so _server and
 * _group are only touched there. Callers go in order: connect, browse, subscribe, then write.
 * Value changes from the single group become TagValue batches on DataChanged. A server Shutdown is
 * reported as Disconnected on ConnectionStateChanged.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Mapping;
using OpcUaWrapper.Core.Options;
using TitaniumAS.Opc.Client.Common;
using TitaniumAS.Opc.Client.Da;
using TitaniumAS.Opc.Client.Da.Browsing;


namespace OpcUaWrapper.OpcDa;

public sealed class TitaniumAsOpcDaClient : IOpcDaClient, IAsyncDisposable
{
    private readonly OpcDaOptions _options;
    private readonly ILogger<TitaniumAsOpcDaClient> _log;
    private readonly StaThreadPump _pump;
    private OpcDaServer? _server;
    private OpcDaGroup? _group;

    public event EventHandler<IReadOnlyList<TagValue>>? DataChanged;
    public event EventHandler<DaConnectionState>? ConnectionStateChanged;
    public event EventHandler<SelectionValidationResult>? SelectionValidated;


    public TitaniumAsOpcDaClient(IOptions<OpcDaOptions> options, ILogger<TitaniumAsOpcDaClient> log)
    {
        _options = options.Value; _log = log;
        _pump = new StaThreadPump("OpcDa-STA");
        TitaniumAsBootstrap.EnsureInitialized();
    }


    /// <summary>
    /// Returns at once if the server is still connected. The token is not used by the queued work,
    /// so the connect runs to completion once queued.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct) => _pump.InvokeAsync(() =>
    {
        if (_server is { IsConnected: true }) return;
        ConnectionStateChanged?.Invoke(this, DaConnectionState.Connecting);
        var url = UrlBuilder.Build(_options.ServerProgId, null);
        // A server that is no longer connected is released, and its group with it, before the new one.
        _server?.Dispose();
        // The old group belonged to the released server, so it is cleared to keep SubscribeAsync
        // from removing it from the new server.
        _group = null;
        _server = new OpcDaServer(url);
        _server.Shutdown += (_, _) => ConnectionStateChanged?.Invoke(this, DaConnectionState.Disconnected);
        _server.Connect();
        _log.LogInformation("Connected to DA server {ProgId}", _options.ServerProgId);
        ConnectionStateChanged?.Invoke(this, DaConnectionState.Connected);
    });


    public Task<TagNode> BrowseAsync(CancellationToken ct) => _pump.InvokeAsync(() =>
    {
        if (_server is null) throw new InvalidOperationException("Not connected.");
        var browser = new OpcDaBrowserAuto(_server);
        var tree = BuildTree(browser, "");
        _log.LogInformation("Browse produced {Branches} branches, {Leaves} leaves",
            CountKind(tree, TagKind.Branch), CountKind(tree, TagKind.Leaf));
        return tree;
    });


    /// <summary>
    /// The recursive call names a branch by its item id, and the with-expression then puts back the
    /// element's short name. For example, an element named Temp with item id Plant.Temp becomes
    /// Branch("Temp", "Plant.Temp", its children). Only the top call, with an empty id, yields
    /// "Root".
    /// </summary>
    private static TagNode BuildTree(OpcDaBrowserAuto browser, string parentItemId)
    {
        var elements = browser.GetElements(parentItemId);
        var children = new List<TagNode>(elements.Length);
        foreach (var e in elements)
        {
            if (e.HasChildren)
                children.Add(BuildTree(browser, e.ItemId) with { BrowseName = e.Name, FullPath = e.ItemId, Kind = TagKind.Branch });
            else
                children.Add(new TagNode(e.Name, e.ItemId, TagKind.Leaf, Array.Empty<TagNode>()));
        }
        return new TagNode(parentItemId.Length == 0 ? "Root" : parentItemId, parentItemId, TagKind.Branch, children);
    }


    /// <summary>
    /// The node itself is counted too, so a root with two leaves reports 1 branch and 2 leaves.
    /// </summary>
    private static int CountKind(TagNode n, TagKind k) =>
        (n.Kind == k ? 1 : 0) + n.Children.Sum(c => CountKind(c, k));


    public Task SubscribeAsync(IEnumerable<TagId> tags, int updateRateMs, CancellationToken ct) =>
        _pump.InvokeAsync(() =>
        {
            if (_server is null) throw new InvalidOperationException("Not connected.");
            // Resubscribing replaces the previous group, so at most one group exists per server.
            if (_group is not null) _server.RemoveGroup(_group);

            _group = _server.AddGroup("wrapper-group", new OpcDaGroupState());
            _group.UpdateRate = TimeSpan.FromMilliseconds(updateRateMs);
            _group.IsActive = true;
            _group.ValuesChanged += OnValuesChanged;

            var items = tags.Select(t => new OpcDaItemDefinition { ItemId = t.ItemId, IsActive = true }).ToArray();
            // Items are added in blocks of 500, so 1200 tags go in as [0..500), [500..1000) and
            // [1000..1200).
            const int Batch = 500;
            for (int off = 0; off < items.Length; off += Batch)
            {
                var batch = items.Skip(off).Take(Batch).ToArray();
                _group.AddItems(batch);
                _log.LogDebug("Added DA items [{From}..{To})", off, Math.Min(off + Batch, items.Length));
            }
        });


    private void OnValuesChanged(object? sender, OpcDaItemValuesChangedEventArgs e)
    {
        var list = new List<TagValue>(e.Values.Length);
        foreach (var v in e.Values)
        {
            // Only the master quality byte is mapped. The timestamp is converted to UTC.
            var q = QualityMap.FromDaQuality((byte)v.Quality.Master);
            list.Add(new TagValue(new TagId(v.Item.ItemId), v.Value, q, v.Timestamp.UtcDateTime));
        }
        DataChanged?.Invoke(this, list);
    }


    /// <summary>
    /// The result list has the same length and order as the writes. Items not in the group get
    /// "NotInGroup". For writes A, B, C where B is missing, A and C are written, and their results
    /// go back to positions 0 and 2.
    /// </summary>
    public Task<IReadOnlyList<WriteResult>> WriteAsync(
        IReadOnlyList<WriteRequest> writes, CancellationToken ct) => _pump.InvokeAsync(() =>
        {
            if (_group is null) throw new InvalidOperationException("Not subscribed.");
            // Matching is by exact, case-sensitive item id.
            var items = _group.Items.ToDictionary(i => i.ItemId, StringComparer.Ordinal);
            var existing = writes
                .Select((w, i) => (w, i))
                .Where(x => items.ContainsKey(x.w.Id.ItemId))
                .ToArray();

            var group = existing.Select(x => items[x.w.Id.ItemId]).ToArray();
            var values = existing.Select(x => x.w.Value).ToArray();
            var results = _group.Write(group, values);

            var summary = new WriteResult[writes.Count];
            for (int i = 0; i < writes.Count; i++)
                summary[i] = new WriteResult(writes[i].Id, false, "NotInGroup");
            for (int j = 0; j < existing.Length; j++)
            {
                var hr = results[j];
                // A failed HRESULT is shown as eight hex digits; for example, -1 becomes
                // 0xFFFFFFFF.
                summary[existing[j].i] = new WriteResult(existing[j].w.Id, hr.Succeeded, hr.Succeeded ? null : $"0x{(int)hr:X8}");
            }
            return (IReadOnlyList<WriteResult>)summary;
        });


    /// <summary>
    /// Called by the reconnect supervisor.
    /// </summary>
    internal void RaiseConnectionStateChanged(DaConnectionState state) => ConnectionStateChanged?.Invoke(this, state);
    internal void RaiseSelectionValidated(SelectionValidationResult r) => SelectionValidated?.Invoke(this, r);


    /// <summary>
    /// The group and server are released on the pump thread, and the pump is disposed even if that
    /// teardown throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await _pump.InvokeAsync(() =>
            {
                if (_group is not null && _server is { IsConnected: true }) _server.RemoveGroup(_group);
                _server?.Disconnect();
                _server?.Dispose();
            });
        }
        finally { await _pump.DisposeAsync(); }
    }
}
