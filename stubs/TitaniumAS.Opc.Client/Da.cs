// Stand-in for TitaniumAS.Opc.Client (not served here): a DA server connection, groups, items and
// writes, over the simulated server of Simulation.cs.
using System.Runtime.InteropServices;
using TitaniumAS.Opc.Client.Common;

namespace TitaniumAS.Opc.Client.Da;

public sealed class OpcDaServer : IDisposable
{
    private readonly string _progId;
    private readonly List<OpcDaGroup> _groups = new();

    public OpcDaServer(Uri url) => _progId = Uri.UnescapeDataString(url.AbsolutePath.TrimStart('/'));

    internal SimulatedDaServer? Simulation { get; private set; }
    public bool IsConnected => Simulation is not null;

    /// <summary>Raised when the server shuts down; the connection and its groups are gone by then.</summary>
    public event EventHandler<OpcShutdownEventArgs>? Shutdown;

    public void Connect()
    {
        Simulation ??= SimulatedDaServer.Find(_progId);
        SimulatedDaServer.ShuttingDown -= OnShuttingDown;
        SimulatedDaServer.ShuttingDown += OnShuttingDown;
    }

    private void OnShuttingDown(string progId)
    {
        if (progId != _progId) return;
        Disconnect();
        Shutdown?.Invoke(this, new OpcShutdownEventArgs());
    }

    public OpcDaGroup AddGroup(string name, OpcDaGroupState state)
    {
        var group = new OpcDaGroup(Simulation ?? throw new InvalidOperationException("Not connected."));
        _groups.Add(group);
        return group;
    }

    /// <summary>Fails as COM does (E_INVALIDARG) for a group that this server doesn't hold.</summary>
    public void RemoveGroup(OpcDaGroup group)
    {
        group.IsActive = false;
        if (!_groups.Remove(group)) throw new COMException("Unknown group.", unchecked((int)0x80070057));
    }

    public void Disconnect()
    {
        SimulatedDaServer.ShuttingDown -= OnShuttingDown;
        foreach (var g in _groups.ToArray()) RemoveGroup(g);
        Simulation = null;
    }

    public void Dispose() => Disconnect();
}

public sealed class OpcShutdownEventArgs : EventArgs { }

public sealed class OpcDaGroupState { }

public sealed class OpcDaItemDefinition
{
    public string ItemId { get; set; } = "";
    public bool IsActive { get; set; }
}

public sealed class OpcDaItem
{
    internal OpcDaItem(string itemId) => ItemId = itemId;
    public string ItemId { get; }
}

public readonly record struct OpcDaQuality(short Master)
{
    public const short Good = 0xC0;
}

public sealed record OpcDaItemValue(OpcDaItem Item, object? Value, OpcDaQuality Quality, DateTimeOffset Timestamp);

public sealed class OpcDaItemValuesChangedEventArgs : EventArgs
{
    public OpcDaItemValuesChangedEventArgs(OpcDaItemValue[] values) => Values = values;
    public OpcDaItemValue[] Values { get; }
}

/// <summary>While active, raises ValuesChanged every UpdateRate with the current value of each item.</summary>
public sealed class OpcDaGroup
{
    private readonly SimulatedDaServer _server;
    private readonly List<OpcDaItem> _items = new();
    private Timer? _timer;

    internal OpcDaGroup(SimulatedDaServer server) => _server = server;

    public event EventHandler<OpcDaItemValuesChangedEventArgs>? ValuesChanged;
    public TimeSpan UpdateRate { get; set; } = TimeSpan.FromSeconds(1);

    public bool IsActive
    {
        get => _timer is not null;
        set
        {
            _timer?.Dispose();
            _timer = value ? new Timer(_ => RaiseValues(), null, TimeSpan.Zero, UpdateRate) : null;
        }
    }

    public IReadOnlyList<OpcDaItem> Items { get { lock (_server) return _items.ToArray(); } }

    /// <summary>Keeps only the items that the server has.</summary>
    public void AddItems(OpcDaItemDefinition[] items)
    {
        // Returns nothing and ignores each definition's IsActive, unlike the real group's
        // AddItems, which gives a result per definition and reports unknown items as errors.
        lock (_server)
            _items.AddRange(items.Where(d => _server.Values.ContainsKey(d.ItemId)).Select(d => new OpcDaItem(d.ItemId)));
    }

    /// <summary>Converts each value to its item's current type, or answers OPC_E_BADTYPE.</summary>
    public HRESULT[] Write(OpcDaItem[] items, object?[] values)
    {
        var results = new HRESULT[items.Length];
        lock (_server)
            for (var i = 0; i < items.Length; i++)
            {
                var current = _server.Values[items[i].ItemId];
                try
                {
                    _server.Values[items[i].ItemId] = Convert.ChangeType(values[i] ?? throw new InvalidCastException(), current.GetType(),
                        System.Globalization.CultureInfo.InvariantCulture)!;
                    results[i] = HRESULT.S_OK;
                }
                catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
                {
                    results[i] = HRESULT.OPC_E_BADTYPE;
                }
            }
        return results;
    }

    private void RaiseValues()
    {
        OpcDaItemValue[] values;
        lock (_server)
            values = _items.Select(i => new OpcDaItemValue(i, _server.Values[i.ItemId],
                new OpcDaQuality(OpcDaQuality.Good), DateTimeOffset.Now)).ToArray();
        if (values.Length > 0) ValuesChanged?.Invoke(this, new OpcDaItemValuesChangedEventArgs(values));
    }
}
