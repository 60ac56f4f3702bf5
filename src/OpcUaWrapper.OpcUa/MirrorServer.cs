/*
 * Exposes a browsed OPC DA tag tree as an OPC UA address space by plugging a custom node manager
 * into the UA SDK's standard server. The tree, the tag selection and the DA client are held until
 * the SDK builds its node managers; `NodeManager` is null until then.
 */
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Server;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.OpcUa;

public sealed class MirrorServer : StandardServer
{
    private readonly TagNode _tree;
    private readonly TagSelection _selection;
    private readonly IOpcDaClient _daClient;
    private readonly ILoggerFactory _loggerFactory;

    public OpcDaMirrorNodeManager NodeManager { get; private set; }

    public MirrorServer(TagNode tree, TagSelection selection, IOpcDaClient daClient, ILoggerFactory loggerFactory)
    {
        _tree = tree;
        _selection = selection;
        _daClient = daClient;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// The SDK calls this during server start. It builds the mirror node manager from the stored
    /// tree and selection and records it in `NodeManager` so that the owning host can reach it
    /// later.
    /// </summary>
    protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
    {
        NodeManager = new OpcDaMirrorNodeManager(server, configuration, _tree, _selection, _daClient, _loggerFactory.CreateLogger<OpcDaMirrorNodeManager>());
        // The mirror manager is the only custom node manager passed in, and the `null` argument
        // adds no dynamic namespace.
        return new MasterNodeManager(server, configuration, null, NodeManager);
    }
}
