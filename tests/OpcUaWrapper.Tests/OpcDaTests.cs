using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Options;
using OpcUaWrapper.Core.Selection;
using OpcUaWrapper.OpcDa;

namespace OpcUaWrapper.Tests;

public class OpcDaTests
{
    internal static TitaniumAsOpcDaClient Client(string progId = "Matrikon.OPC.Simulation.1") =>
        new(Options.Create(new OpcDaOptions { ServerProgId = progId }), NullLogger<TitaniumAsOpcDaClient>.Instance);

    internal static async Task<T> Within<T>(Task<T> task) =>
        await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Client_BrowsesTheSimulatedServerIntoATree()
    {
        await using var client = Client();
        await client.ConnectAsync(default);
        var root = await client.BrowseAsync(default);

        Assert.Equal("Root", root.BrowseName);
        Assert.Equal(new[] { "Random", "Bucket Brigade", "Plant" }, root.Children.Select(c => c.BrowseName));
        var line1 = root.Children[2].Children.Single();
        Assert.Equal(("Line1", "Plant.Line1", TagKind.Branch), (line1.BrowseName, line1.FullPath, line1.Kind));
        var speed = line1.Children[0];
        Assert.Equal(("Speed", "Plant.Line1.Speed", TagKind.Leaf), (speed.BrowseName, speed.FullPath, speed.Kind));
    }

    [Fact]
    public async Task Client_DeliversSubscribedValuesAndWritesThem()
    {
        await using var client = Client();
        await client.ConnectAsync(default);
        var first = new TaskCompletionSource<IReadOnlyList<TagValue>>();
        client.DataChanged += (_, v) => first.TrySetResult(v);
        await client.SubscribeAsync(new[] { new TagId("Random.Int4"), new TagId("Bucket Brigade.String") }, 50, default);

        var values = await Within(first.Task);
        Assert.Equal(new object[] { 42, "hello" }, values.Select(v => v.Value));
        Assert.All(values, v => Assert.Equal(TagQuality.Good, v.Quality));

        var results = await client.WriteAsync(new WriteRequest[]
        {
            new(new TagId("Random.Int4"), 7), new(new TagId("Random.Real8"), 1.0), new(new TagId("Random.Int4"), "seven")
        }, default);
        Assert.Equal(new[] { (true, (string?)null), (false, "NotInGroup"), (false, "0xC0040004") },
            results.Select(r => (r.Success, r.ErrorCode)));

        var written = new TaskCompletionSource<object?>();
        client.DataChanged += (_, v) => { if (Equals(v[0].Value, 7)) written.TrySetResult(v[0].Value); };
        Assert.Equal(7, await Within(written.Task));
    }

    [Fact]
    public async Task Client_FailsToConnectToAServerThatIsNotRegistered()
    {
        await using var client = Client("No.Such.Server.1");
        await Assert.ThrowsAsync<System.Runtime.InteropServices.COMException>(() => client.ConnectAsync(default));
    }

    [Fact]
    public async Task Enumerator_ListsTheSimulationFileServers()
    {
        var servers = await new TitaniumAsOpcDaServerEnumerator().EnumerateAsync("localhost", default);
        Assert.Equal(new[] { "Matrikon.OPC.Simulation.1", "Sample.Plc.1" }, servers.Select(s => s.ProgId));
    }

    [Fact]
    public async Task Supervisor_StopsWithoutASelectionFile()
    {
        await using var client = Client();
        var supervisor = new DaReconnectSupervisor(client, new FileSelectionStore(Path.GetTempFileName() + ".none"),
            Options.Create(new OpcDaOptions()), NullLogger<DaReconnectSupervisor>.Instance);
        await supervisor.StartAsync(default);
        await supervisor.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Supervisor_SubscribesTheResolvedTagsOfTheSelection()
    {
        var path = Path.GetTempFileName();
        await new FileSelectionStore(path).SaveAsync(
            new TagSelection(1, "Matrikon.OPC.Simulation.1", new[] { "Plant.Line1.Running", "Plant.Gone" }), default);
        await using var client = Client();
        var validated = new TaskCompletionSource<SelectionValidationResult>();
        var values = new TaskCompletionSource<IReadOnlyList<TagValue>>();
        client.SelectionValidated += (_, r) => validated.TrySetResult(r);
        client.DataChanged += (_, v) => values.TrySetResult(v);
        using var supervisor = new DaReconnectSupervisor(client, new FileSelectionStore(path),
            Options.Create(new OpcDaOptions { UpdateRateMs = 50 }), NullLogger<DaReconnectSupervisor>.Instance);

        await supervisor.StartAsync(default);
        Assert.Equal(new[] { "Plant.Gone" }, (await Within(validated.Task)).MissingTags);
        var v = Assert.Single(await Within(values.Task));
        Assert.Equal((new TagId("Plant.Line1.Running"), (object?)true), (v.Id, v.Value));
        await supervisor.StopAsync(default);
        File.Delete(path);
    }

    [Fact]
    public async Task Supervisor_ReconnectsAndSubscribesAgainWhenTheServerShutsDown()
    {
        var path = Path.GetTempFileName();
        await new FileSelectionStore(path).SaveAsync(new TagSelection(1, "Sample.Plc.1", new[] { "Line1.Counter" }), default);
        await using var client = Client("Sample.Plc.1");
        var connects = 0;
        var subscribed = new TaskCompletionSource<IReadOnlyList<TagValue>>();
        var resubscribed = new TaskCompletionSource<IReadOnlyList<TagValue>>();
        client.ConnectionStateChanged += (_, s) => { if (s == DaConnectionState.Connected) connects++; };
        client.DataChanged += (_, v) => (connects == 1 ? subscribed : resubscribed).TrySetResult(v);
        using var supervisor = new DaReconnectSupervisor(client, new FileSelectionStore(path),
            Options.Create(new OpcDaOptions { UpdateRateMs = 50, Reconnect = { InitialDelayMs = 50 } }), NullLogger<DaReconnectSupervisor>.Instance);

        await supervisor.StartAsync(default);
        await Within(subscribed.Task);
        TitaniumAS.Opc.Client.SimulatedDaServer.ShutDown("Sample.Plc.1");
        Assert.Equal(new TagId("Line1.Counter"), Assert.Single(await Within(resubscribed.Task)).Id);
        await supervisor.StopAsync(default);
        File.Delete(path);
    }

    [Fact]
    public async Task Client_DisposesAfterTheServerShutsDown()
    {
        var client = Client("Sample.Plc.1");
        await client.ConnectAsync(default);
        await client.SubscribeAsync(new[] { new TagId("Line1.Counter") }, 50, default);
        TitaniumAS.Opc.Client.SimulatedDaServer.ShutDown("Sample.Plc.1");
        await client.DisposeAsync();
    }
}
