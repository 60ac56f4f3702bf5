// Stand-in for TitaniumAS.Opc.Client (not served here): browsing the simulated server, with
// branches taken from the dots in its item ids.
namespace TitaniumAS.Opc.Client.Da.Browsing;

public sealed record OpcDaBrowseElement(string Name, string ItemId, bool HasChildren);

public sealed class OpcDaBrowserAuto
{
    private readonly OpcDaServer _server;

    public OpcDaBrowserAuto(OpcDaServer server) => _server = server;

    /// <summary>The children of a branch; "" is the root.</summary>
    public OpcDaBrowseElement[] GetElements(string itemId)
    {
        var server = _server.Simulation ?? throw new InvalidOperationException("Not connected.");
        var prefix = itemId.Length == 0 ? "" : itemId + ".";
        return server.ItemIds
            .Where(id => id.StartsWith(prefix, StringComparison.Ordinal) && id.Length > prefix.Length)
            .Select(id =>
            {
                var dot = id.IndexOf('.', prefix.Length);
                return dot < 0
                    ? new OpcDaBrowseElement(id[prefix.Length..], id, false)
                    : new OpcDaBrowseElement(id[prefix.Length..dot], id[..dot], true);
            })
            .Distinct()
            .ToArray();
    }
}
