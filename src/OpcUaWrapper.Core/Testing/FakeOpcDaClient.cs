/*
 * Stands in for an OPC-DA client with no server behind it. Browsing returns the tree passed to the
 * constructor, and connecting raises both state events synchronously. Subscribing does nothing,
 * and writes go into an in-memory map and are all reported as successful. Data changes and
 * selection validation results never arise on their own: a test raises them through Push and
 * RaiseSelectionValidated, which hand the given object to subscribers on the calling thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Testing;

public sealed class FakeOpcDaClient : IOpcDaClient, System.IAsyncDisposable
{
    private readonly TagNode _tree;
    /// <summary>
    /// Keyed by item ID with ordinal, case-sensitive comparison, so a repeated ID, even within one
    /// batch, keeps only its last written value.
    /// </summary>
    private readonly Dictionary<string,object?> _values = new(System.StringComparer.Ordinal);

    public FakeOpcDaClient(TagNode tree) => _tree = tree;

    /// <summary>
    /// Builds a fixed tree of four leaves under a root with an empty path; each leaf path is its
    /// branch path, a dot and its name, for example Random.Int4.
    /// </summary>
    public static TagNode SampleMatrikonTree()
    {
        TagNode L(string n, string p) => new(n, p, TagKind.Leaf, System.Array.Empty<TagNode>());
        TagNode B(string n, string p, TagNode[] ch) => new(n, p, TagKind.Branch, ch);
        return B("Simulation", "", new[] {
            B("Random", "Random", new[]{ L("Int4","Random.Int4"), L("Real8","Random.Real8") }),
            B("Bucket Brigade", "Bucket Brigade", new[]{
                L("Int2", "Bucket Brigade.Int2"), L("String", "Bucket Brigade.String") })
        });
    }

    public event System.EventHandler<IReadOnlyList<TagValue>>? DataChanged;
    public event System.EventHandler<DaConnectionState>? ConnectionStateChanged;
    public event System.EventHandler<SelectionValidationResult>? SelectionValidated;

    public Task ConnectAsync(CancellationToken ct)
    {
        ConnectionStateChanged?.Invoke(this, DaConnectionState.Connecting);
        ConnectionStateChanged?.Invoke(this, DaConnectionState.Connected);
        return Task.CompletedTask;
    }

    public Task<TagNode> BrowseAsync(CancellationToken ct) => Task.FromResult(_tree);

    public Task SubscribeAsync(IEnumerable<TagId> tags, int updateRateMs, CancellationToken ct)
        => Task.CompletedTask;

    public Task<IReadOnlyList<WriteResult>> WriteAsync(IReadOnlyList<WriteRequest> writes, CancellationToken ct)
    {
        foreach (var w in writes) _values[w.Id.ItemId] = w.Value;
        return Task.FromResult<IReadOnlyList<WriteResult>>(writes.Select(w => new WriteResult(w.Id, true, null)).ToArray());
    }

    public void Push(IReadOnlyList<TagValue> values) => DataChanged?.Invoke(this, values);
    public void RaiseSelectionValidated(SelectionValidationResult r) => SelectionValidated?.Invoke(this, r);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
