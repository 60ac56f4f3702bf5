using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Opc.Ua;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Options;
using OpcUaWrapper.Core.Selection;
using OpcUaWrapper.Core.Testing;
using OpcUaWrapper.OpcUa;

namespace OpcUaWrapper.Tests;

public class OpcUaTests
{
    /// <summary>Starts the UA server as the service does; port 0 gives each test a free port of its own.</summary>
    private static async Task<UaServerHost> StartUa(IOpcDaClient da, params string[] tags)
    {
        var path = Path.GetTempFileName();
        await new FileSelectionStore(path).SaveAsync(new TagSelection(1, "Sim.1", tags), default);
        var host = new UaServerHost(Options.Create(new OpcUaOptions { EndpointUrl = "opc.tcp://localhost:0/test" }),
            da, new FileSelectionStore(path), NullLogger<UaServerHost>.Instance, NullLoggerFactory.Instance);
        await host.StartAsync(default);
        return host;
    }

    private static ServiceResult UaWrite(BaseDataVariableState v, object? value)
    {
        StatusCode status = StatusCodes.Good;
        var timestamp = DateTime.UtcNow;
        return v.OnWriteValue!(null!, v, default, new QualifiedName(""), ref value, ref status, ref timestamp);
    }

    [Fact]
    public async Task Mirror_HasAFolderChainAndAVariablePerSelectedLeafOfTheTree()
    {
        var host = await StartUa(new FakeOpcDaClient(FakeOpcDaClient.SampleMatrikonTree()),
            "Bucket Brigade.Int2", "Random.Int4", "Random.Gone");
        var nm = host.Server.NodeManager;

        Assert.Equal(new[] { "Bucket Brigade.Int2", "Random.Int4" }, nm.Variables.Keys.Order());
        var folder = (FolderState)nm.FindPredefinedNode(new NodeId("F:Random", nm.NamespaceIndex), typeof(FolderState))!;
        Assert.Same(nm.Variables["Random.Int4"], Assert.Single(folder.Children));
        Assert.Equal("ns=2;s=V:Random.Int4", nm.Variables["Random.Int4"].NodeId.ToString());
        Assert.NotNull(nm.FindPredefinedNode(new NodeId("OpcDaMirror", 2), typeof(FolderState)));
        await host.StopAsync(default);
    }

    [Fact]
    public async Task Bridge_CarriesDaValuesIntoTheirVariables()
    {
        var da = new FakeOpcDaClient(FakeOpcDaClient.SampleMatrikonTree());
        var host = await StartUa(da, "Random.Real8");
        var bridge = new DaToUaSubscriptionBridge(da, host, NullLogger<DaToUaSubscriptionBridge>.Instance);
        await bridge.StartAsync(default);
        var v = host.Server.NodeManager.Variables["Random.Real8"];
        Assert.Equal(StatusCodes.BadWaitingForInitialData, v.StatusCode.Code);

        var t = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        da.Push(new[] { new TagValue(new TagId("Random.Real8"), new[] { 1.5, 2.5 }, TagQuality.Uncertain, t) });
        Assert.Equal(new[] { 1.5, 2.5 }, (double[])v.Value!);
        Assert.Equal((StatusCodes.Uncertain, t), (v.StatusCode.Code, v.Timestamp));
        Assert.Equal((DataTypeIds.Double, 1), (v.DataType, v.ValueRank));

        da.Push(new[] { new TagValue(new TagId("Random.Real8"), "text", TagQuality.Good, t) });
        Assert.Equal(("text", StatusCodes.Good, DataTypeIds.Double), (v.Value, v.StatusCode.Code, v.DataType));
        await bridge.StopAsync(default);
    }

    private sealed class ScriptedDaClient : IOpcDaClient
    {
        public Func<WriteRequest, WriteResult> Write = r => new WriteResult(r.Id, true, null);
        public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;
        public Task<TagNode> BrowseAsync(CancellationToken ct) => Task.FromResult(FakeOpcDaClient.SampleMatrikonTree());
        public Task SubscribeAsync(IEnumerable<TagId> tags, int updateRateMs, CancellationToken ct) => Task.CompletedTask;
        public Task<IReadOnlyList<WriteResult>> WriteAsync(IReadOnlyList<WriteRequest> writes, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<WriteResult>>(writes.Select(Write).ToArray());
        public event EventHandler<IReadOnlyList<TagValue>>? DataChanged { add { } remove { } }
        public event EventHandler<DaConnectionState>? ConnectionStateChanged { add { } remove { } }
        public event EventHandler<SelectionValidationResult>? SelectionValidated { add { } remove { } }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task UaWrite_ReachesTheDaClientAndMapsItsFailures()
    {
        var da = new ScriptedDaClient();
        var host = await StartUa(da, "Random.Int4");
        var v = host.Server.NodeManager.Variables["Random.Int4"];
        WriteRequest? sent = null;
        da.Write = r => { sent = r; return new WriteResult(r.Id, true, null); };
        Assert.True(UaWrite(v, 5).StatusCode.IsGood);
        Assert.Equal(new WriteRequest(new TagId("Random.Int4"), 5), sent);

        foreach (var (error, expected) in new[] { ("0x80070005", StatusCodes.BadUserAccessDenied),
            ("0xC0040004", StatusCodes.BadTypeMismatch), ("0xC0040007", StatusCodes.BadNodeIdUnknown),
            ("NotInGroup", StatusCodes.BadCommunicationError) })
        {
            da.Write = r => new WriteResult(r.Id, false, error);
            Assert.Equal(expected, UaWrite(v, 5).StatusCode.Code);
        }
        da.Write = _ => throw new InvalidOperationException("Not subscribed.");
        Assert.Equal(StatusCodes.BadCommunicationError, UaWrite(v, 5).StatusCode.Code);
        await host.StopAsync(default);
    }

    [Fact]
    public async Task StatusNode_FollowsConnectionStateAndMissingTags()
    {
        var da = new FakeOpcDaClient(FakeOpcDaClient.SampleMatrikonTree());
        var host = await StartUa(da, "Random.Int4");
        var status = new DaConnectionStatusNode(da, host);
        await status.StartAsync(default);
        var nm = host.Server.NodeManager;
        BaseDataVariableState Var(string id) =>
            (BaseDataVariableState)nm.FindPredefinedNode(new NodeId(id, nm.NamespaceIndex), typeof(BaseDataVariableState))!;
        Assert.Equal(("Disconnected", 0), (Var("S:DaConnectionState").Value, Var("S:MissingTagCount").Value));

        await da.ConnectAsync(default);
        da.RaiseSelectionValidated(new SelectionValidationResult(new[] { "Random.Int4" }, new[] { "A", "B" }));
        Assert.Equal(("Connected", 2), (Var("S:DaConnectionState").Value, Var("S:MissingTagCount").Value));
        await status.StopAsync(default);
    }
}
