/*
 * Builds a UA mirror of selected DA tags and keeps it in step in both directions.
 * CreateAddressSpace hangs an OpcDaMirror folder under the standard Objects folder. For each
 * selected ItemId found as a leaf in the browse tree, it creates folders for the dot-separated
 * prefix and a writable variable for the leaf. DA values arrive through PublishValue, and UA
 * writes leave through OnUaWrite to the DA client, with its outcome mapped to a UA status. Node
 * changes happen under the manager's Lock, which other components also take.
 */
using Microsoft.Extensions.Logging;
using Opc.Ua;
using Opc.Ua.Server;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Mapping;

namespace OpcUaWrapper.OpcUa;

public sealed class OpcDaMirrorNodeManager : CustomNodeManager2
{
    public const string NamespaceUri = "urn:opcuawrapper:mirror";

    private readonly TagNode _tree;
    private readonly TagSelection _selection;
    private readonly IOpcDaClient _daClient;
    private readonly ILogger<OpcDaMirrorNodeManager> _log;

    /// <summary>
    /// Maps a tag's full ItemId to its variable; it is filled in CreateAddressSpace and read by
    /// PublishValue.
    /// </summary>
    private readonly Dictionary<string, BaseDataVariableState> _variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a dot-joined path prefix to its folder, so tags that share a prefix reuse one folder
    /// node.
    /// </summary>
    private readonly Dictionary<string, FolderState> _folders = new(StringComparer.Ordinal);

    public OpcDaMirrorNodeManager(
        IServerInternal server,
        ApplicationConfiguration configuration,
        TagNode tree,
        TagSelection selection,
        IOpcDaClient daClient,
        ILogger<OpcDaMirrorNodeManager> log)
        : base(server, configuration, new[] { NamespaceUri })
    {
        _tree = tree;
        _selection = selection;
        _daClient = daClient;
        _log = log;
    }

    public IReadOnlyDictionary<string, BaseDataVariableState> Variables => _variables;

    public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        lock (Lock)
        {
            var root = new FolderState(null)
            {
                NodeId = new NodeId("OpcDaMirror", NamespaceIndex),
                BrowseName = new QualifiedName("OpcDaMirror", NamespaceIndex),
                DisplayName = "OPC-DA Mirror",
                TypeDefinitionId = ObjectTypeIds.FolderType
            };

            // The link must exist at both ends: the forward Organizes reference from Objects goes
            // back through externalReferences to the manager that owns Objects, and the inverse is
            // stored on the root.
            if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out var refs))
            {
                refs = new List<IReference>();
                externalReferences[ObjectIds.ObjectsFolder] = refs;
            }
            refs.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, root.NodeId));
            root.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);

            AddPredefinedNode(SystemContext, root);
            _folders[""] = root;

            // Create a variable for each selected ItemId found in the browse tree.
            foreach (var itemId in _selection.Tags)
            {
                // A selected ItemId that is absent from the tree gets no node, so its later values
                // and writes have nowhere to land.
                var leaf = FindLeaf(_tree, itemId);
                if (leaf is null)
                {
                    _log.LogWarning("Selected ItemId '{Id}' not in browse tree; skipping node.", itemId);
                    continue;
                }
                var parent = EnsureFolderChain(root, itemId);
                CreateVariable(parent, leaf);
            }

        }
    }

    private FolderState EnsureFolderChain(FolderState root, string itemId)
    {
        // For example, 'Plant.Tank1.Level' splits into three parts, and the loop skips the last
        // one. It creates or reuses folders F:Plant and F:Plant.Tank1 and returns the latter as
        // the parent; an ItemId with no dot returns the root.
        var parts = itemId.Split('.');
        var accum = "";
        var cur = root;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            accum = accum.Length == 0 ? parts[i] : accum + "." + parts[i];
            if (!_folders.TryGetValue(accum, out var f))
            {
                f = new FolderState(cur)
                {
                    NodeId = new NodeId("F:" + accum, NamespaceIndex),
                    BrowseName = new QualifiedName(parts[i], NamespaceIndex),
                    DisplayName = parts[i],
                    TypeDefinitionId = ObjectTypeIds.FolderType
                };
                cur.AddChild(f);
                AddPredefinedNode(SystemContext, f);
                _folders[accum] = f;
            }
            cur = f;
        }
        return cur;
    }

    private void CreateVariable(FolderState parent, TagNode leaf)
    {
        // The variable reports BadWaitingForInitialData and the generic BaseDataType until
        // PublishValue delivers its first sample.
        var v = new BaseDataVariableState(parent)
        {
            NodeId = new NodeId("V:" + leaf.FullPath, NamespaceIndex),
            BrowseName = new QualifiedName(leaf.BrowseName, NamespaceIndex),
            DisplayName = leaf.BrowseName,
            AccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite,
            UserAccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite,
            DataType = DataTypeIds.BaseDataType,
            ValueRank = ValueRanks.Scalar,
            StatusCode = StatusCodes.BadWaitingForInitialData,
            OnWriteValue = OnUaWrite
        };
        parent.AddChild(v);
        AddPredefinedNode(SystemContext, v);
        _variables[leaf.FullPath] = v;
    }

    private ServiceResult OnUaWrite(
        ISystemContext context, NodeState node, NumericRange indexRange,
        QualifiedName dataEncoding, ref object? value, ref StatusCode statusCode, ref DateTime timestamp)
    {
        if (node is not BaseDataVariableState v) return StatusCodes.BadNodeIdInvalid;
        // Substring(2) strips the 'V:' prefix set in CreateVariable, so 'V:Plant.Tank1.Level'
        // yields 'Plant.Tank1.Level'.
        var itemId = v.NodeId.Identifier.ToString()!.Substring(2);

        var reqs = new List<WriteRequest> { new(new TagId(itemId), value) };
        try
        {
            // The write callback is synchronous, so the caller blocks on the asynchronous DA
            // write; only one request was sent, so only the first result is read.
            var results = _daClient.WriteAsync(reqs, CancellationToken.None).GetAwaiter().GetResult();
            var r = results[0];
            _log.LogInformation("UA write {Id}={Value} → success={Success} err={Err}", itemId, value, r.Success, r.ErrorCode);
            if (r.Success) return ServiceResult.Good;
            // Three specific DA error-code strings map to distinct UA status codes; any other
            // failure code, like an exception, reports BadCommunicationError.
            return r.ErrorCode switch
            {
                "0x80070005" => StatusCodes.BadUserAccessDenied,
                "0xC0040004" => StatusCodes.BadTypeMismatch,
                "0xC0040007" => StatusCodes.BadNodeIdUnknown,
                _ => StatusCodes.BadCommunicationError
            };
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "UA write to {Id} failed.", itemId);
            return StatusCodes.BadCommunicationError;
        }
    }

    public void AddPredefinedNodePublic(NodeState node) => AddPredefinedNode(SystemContext, node);

    public void PublishValue(TagValue value)
    {
        if (!_variables.TryGetValue(value.Id.ItemId, out var v)) return;
        lock (Lock)
        {
            v.Value = value.Value;
            // Any quality other than Good or Uncertain becomes Bad.
            v.StatusCode = value.Quality switch
            {
                TagQuality.Good => StatusCodes.Good,
                TagQuality.Uncertain => StatusCodes.Uncertain,
                _ => StatusCodes.Bad
            };
            v.Timestamp = value.SourceTimestampUtc;

            // Update DataType/ValueRank lazily on first sample.
            if (v.DataType == DataTypeIds.BaseDataType && value.Value is not null
                && VariantTypeMap.TryMap(value.Value.GetType(), out var ua))
            {
                v.DataType = ToDataTypeId(ua.Value.BuiltInType);
                v.ValueRank = (int)ua.Value.ValueRank;
            }
            // Clearing change masks reports the new value, status and timestamp to UA monitored
            // items.
            v.ClearChangeMasks(SystemContext, false);
        }
    }

    /// <summary>
    /// Built-in types not listed here fall back to BaseDataType.
    /// </summary>
    private static NodeId ToDataTypeId(UaBuiltInType t) => t switch
    {
        UaBuiltInType.Boolean => DataTypeIds.Boolean,
        UaBuiltInType.SByte   => DataTypeIds.SByte,
        UaBuiltInType.Byte    => DataTypeIds.Byte,
        UaBuiltInType.Int16   => DataTypeIds.Int16,
        UaBuiltInType.UInt16  => DataTypeIds.UInt16,
        UaBuiltInType.Int32   => DataTypeIds.Int32,
        UaBuiltInType.UInt32  => DataTypeIds.UInt32,
        UaBuiltInType.Int64   => DataTypeIds.Int64,
        UaBuiltInType.UInt64  => DataTypeIds.UInt64,
        UaBuiltInType.Float   => DataTypeIds.Float,
        UaBuiltInType.Double  => DataTypeIds.Double,
        UaBuiltInType.String  => DataTypeIds.String,
        UaBuiltInType.DateTime => DataTypeIds.DateTime,
        _ => DataTypeIds.BaseDataType
    };

    /// <summary>
    /// A linear preorder search, run once per selected tag, that returns the first leaf whose
    /// FullPath matches exactly.
    /// </summary>
    private static TagNode? FindLeaf(TagNode root, string fullPath)
    {
        foreach (var n in Walk(root))
            if (n.Kind == TagKind.Leaf && n.FullPath == fullPath) return n;
        return null;
    }

    /// <summary>
    /// Recursive depth-first traversal that yields each node before its descendants.
    /// </summary>
    internal static IEnumerable<TagNode> Walk(TagNode n)
    {
        yield return n;
        foreach (var c in n.Children)
            foreach (var d in Walk(c))
                yield return d;
    }
}
