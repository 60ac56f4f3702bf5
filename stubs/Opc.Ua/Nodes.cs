// Stand-in for the OPC UA stack's node classes (not served here).
namespace Opc.Ua;

public delegate ServiceResult NodeValueWriteHandler(
    ISystemContext context, NodeState node, NumericRange indexRange,
    QualifiedName dataEncoding, ref object? value, ref StatusCode statusCode, ref DateTime timestamp);

public abstract class NodeState
{
    private readonly List<NodeState> _children = new();
    /// <summary>
    /// References are only stored here and nothing reads them back, whereas the real stack's browse
    /// service follows them.
    /// </summary>
    private readonly List<NodeStateReference> _references = new();

    protected NodeState(NodeState? parent) => Parent = parent;

    public NodeState? Parent { get; }
    public NodeId NodeId { get; set; } = new("");
    public QualifiedName BrowseName { get; set; } = new("");
    public LocalizedText DisplayName { get; set; } = "";
    public NodeId? TypeDefinitionId { get; set; }
    public IReadOnlyList<NodeState> Children => _children;

    public void AddChild(NodeState child) => _children.Add(child);

    public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) =>
        _references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));

    /// <summary>The stand-in has no monitored items, so there are no changes to report.</summary>
    public void ClearChangeMasks(ISystemContext context, bool includeChildren) { }
}

public sealed class FolderState : NodeState
{
    public FolderState(NodeState? parent) : base(parent) { }
}

public sealed class BaseDataVariableState : NodeState
{
    public BaseDataVariableState(NodeState? parent) : base(parent) { }

    public object? Value { get; set; }
    public StatusCode StatusCode { get; set; }
    public DateTime Timestamp { get; set; }
    public NodeId DataType { get; set; } = DataTypeIds.BaseDataType;
    public int ValueRank { get; set; } = ValueRanks.Scalar;
    public byte AccessLevel { get; set; }
    public byte UserAccessLevel { get; set; }
    public NodeValueWriteHandler? OnWriteValue { get; set; }
}
