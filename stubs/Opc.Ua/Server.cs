// Stand-in for the OPC UA server stack (not served here). In place of UA's binary protocol, a
// started server answers one text line per request on the loopback address, at the port of its
// first base address: "browse", "read <NodeId>" and "write <NodeId> <text>".
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Opc.Ua.Server;

public interface IServerInternal
{
    /// <summary>ns=0 is UA's, ns=1 the server's, then those of the node managers.</summary>
    List<string> NamespaceUris { get; }
}

public abstract class CustomNodeManager2
{
    private readonly Dictionary<NodeId, NodeState> _predefined = new();

    protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, string[] namespaceUris)
    {
        foreach (var uri in namespaceUris.Where(u => !server.NamespaceUris.Contains(u)))
            server.NamespaceUris.Add(uri);
        NamespaceIndex = (ushort)server.NamespaceUris.IndexOf(namespaceUris[0]);
    }

    public ushort NamespaceIndex { get; }
    public object Lock { get; } = new();
    public ISystemContext SystemContext { get; } = new ServerSystemContext();

    public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

    protected void AddPredefinedNode(ISystemContext context, NodeState node)
    {
        lock (Lock) _predefined[node.NodeId] = node;
    }

    public NodeState? FindPredefinedNode(NodeId nodeId, Type expectedType)
    {
        lock (Lock) return _predefined.TryGetValue(nodeId, out var node) && expectedType.IsInstanceOfType(node) ? node : null;
    }

    internal BaseDataVariableState[] Variables()
    {
        lock (Lock) return _predefined.Values.OfType<BaseDataVariableState>().ToArray();
    }

    private sealed class ServerSystemContext : ISystemContext { }
}

public class MasterNodeManager
{
    /// <summary>
    /// Keeps only the given managers and ignores dynamicNamespaceUri; the real MasterNodeManager
    /// also runs its own core node manager for namespace 0.
    /// </summary>
    public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration,
        string? dynamicNamespaceUri, params CustomNodeManager2[] nodeManagers) => NodeManagers = nodeManagers;

    public IReadOnlyList<CustomNodeManager2> NodeManagers { get; }

    internal void CreateAddressSpaces()
    {
        var externalReferences = new Dictionary<NodeId, IList<IReference>>();
        foreach (var m in NodeManagers) m.CreateAddressSpace(externalReferences);
    }
}

public class StandardServer : IServerInternal
{
    private TcpListener? _listener;
    private MasterNodeManager? _master;

    public List<string> NamespaceUris { get; } = new();

    protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
        new(server, configuration, null);

    internal void Start(ApplicationConfiguration configuration)
    {
        NamespaceUris.AddRange(new[] { "http://opcfoundation.org/UA/", configuration.ApplicationUri });
        _master = CreateMasterNodeManager(this, configuration);
        _master.CreateAddressSpaces();
        _listener = new TcpListener(IPAddress.Loopback, new Uri(configuration.ServerConfiguration.BaseAddresses[0]).Port);
        _listener.Start();
        _ = AcceptAsync(_listener);
    }

    /// <summary>
    /// Only closes the listener: connections already accepted go on being answered until their
    /// clients close them, whereas the real server also closes its sessions.
    /// </summary>
    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync());
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream());
        await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        try
        {
            while (await reader.ReadLineAsync() is { } line)
                await writer.WriteLineAsync(await Task.Run(() => Answer(line.Trim())));
        }
        catch (IOException) { }
    }

    private string Answer(string line)
    {
        var variables = _master!.NodeManagers.SelectMany(m => m.Variables().Select(v => (m, v))).ToArray();
        if (line == "browse")
            return string.Join("\n", variables.Select(x => $"{x.v.NodeId}\t{x.v.DisplayName}\t{Text(x.v.Value)}\t{x.v.StatusCode}"));
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..];
        if (command is not ("read" or "write")) return "unknown request; use browse, read <NodeId> or write <NodeId> <text>";
        // NodeIds may hold spaces, so a request names the longest known NodeId that its text starts with.
        var (nm, variable) = variables.Where(x => rest == x.v.NodeId.ToString() || rest.StartsWith(x.v.NodeId + " ", StringComparison.Ordinal))
            .OrderByDescending(x => x.v.NodeId.ToString().Length).FirstOrDefault();
        if (variable is null) return nameof(StatusCodes.BadNodeIdUnknown);
        if (command == "read")
            lock (nm.Lock) return $"{Text(variable.Value)}\t{variable.StatusCode}\t{variable.Timestamp:o}";
        return Write(nm, variable, rest[variable.NodeId.ToString().Length..].TrimStart()).ToString();
    }

    /// <summary>Converts the text to the variable's DataType, then writes as a UA Write would.</summary>
    private static StatusCode Write(CustomNodeManager2 nm, BaseDataVariableState variable, string text)
    {
        // Writability here rests only on OnWriteValue being set; AccessLevel and UserAccessLevel
        // are never read, while the real stack refuses writes by those levels.
        if (variable.OnWriteValue is null) return StatusCodes.BadNotWritable;
        object? value = text;
        // A DataType missing from ClrTypes, such as BaseDataType, passes the raw text on, and
        // ValueRank is never checked, unlike the real stack's type match.
        if (ClrTypes.TryGetValue(variable.DataType, out var type))
        {
            try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
            {
                return StatusCodes.BadTypeMismatch;
            }
        }
        StatusCode status = StatusCodes.Good;
        var timestamp = DateTime.UtcNow;
        var result = variable.OnWriteValue(nm.SystemContext, variable, default, new QualifiedName(""), ref value, ref status, ref timestamp);
        if (!result.StatusCode.IsGood) return result.StatusCode;
        lock (nm.Lock)
        {
            variable.Value = value;
            variable.StatusCode = status;
            variable.Timestamp = timestamp;
        }
        return StatusCodes.Good;
    }

    private static string Text(object? value) => value is null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture)!;

    private static readonly Dictionary<NodeId, Type> ClrTypes = new()
    {
        [DataTypeIds.Boolean] = typeof(bool), [DataTypeIds.SByte] = typeof(sbyte), [DataTypeIds.Byte] = typeof(byte),
        [DataTypeIds.Int16] = typeof(short), [DataTypeIds.UInt16] = typeof(ushort), [DataTypeIds.Int32] = typeof(int),
        [DataTypeIds.UInt32] = typeof(uint), [DataTypeIds.Int64] = typeof(long), [DataTypeIds.UInt64] = typeof(ulong),
        [DataTypeIds.Float] = typeof(float), [DataTypeIds.Double] = typeof(double), [DataTypeIds.String] = typeof(string),
        [DataTypeIds.DateTime] = typeof(DateTime)
    };
}
