using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using OpcUaWrapper.Core.Options;
using OpcUaWrapper.Core.Selection;
using OpcUaWrapper.Core.ViewModels;
using OpcUaWrapper.OpcDa;

namespace OpcUaWrapper.Tests;

/// <summary>The configurator's view model joined as Program.cs joins it, over the DA stand-in.</summary>
public sealed class ConfiguratorTests : IAsyncDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
    private readonly TitaniumAsOpcDaClient _client;
    private readonly MainWindowViewModel _vm;

    public ConfiguratorTests()
    {
        var da = new OpcDaOptions();
        _client = new TitaniumAsOpcDaClient(Options.Create(da), NullLogger<TitaniumAsOpcDaClient>.Instance);
        _vm = new MainWindowViewModel(_client, new TitaniumAsOpcDaServerEnumerator(), new FileSelectionStore(_file), da);
    }

    public async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync();
        File.Delete(_file);
    }

    private async Task ChooseAndConnect()
    {
        await _vm.DiscoverAsync();
        _vm.SelectedServer = _vm.Servers[0];
        await _vm.ConnectAsync();
    }

    [Fact]
    public async Task Discover_ListsTheServersAndChoosingOneSetsTheProgId()
    {
        await _vm.DiscoverAsync();
        Assert.Equal("Found 2 server(s)", _vm.Status);
        _vm.SelectedServer = _vm.Servers[1];
        Assert.Equal("Server: Sample.Plc.1", _vm.Status);
    }

    [Fact]
    public async Task Connect_NeedsAChosenServerThenShowsItsTree()
    {
        await _vm.ConnectAsync();
        Assert.Equal("No server selected. Click Discover and choose one.", _vm.Status);

        await ChooseAndConnect();
        Assert.Equal("Connected", _vm.Status);
        Assert.Equal(new[] { "Random", "Bucket Brigade", "Plant" }, _vm.Root!.Children.Select(c => c.BrowseName));
    }

    [Fact]
    public async Task Search_HidesTheNodesThatDoNotMatch()
    {
        await ChooseAndConnect();
        _vm.SearchText = "speed";
        Assert.Equal(new[] { false, false, true }, _vm.Root!.Children.Select(c => c.IsVisible));
        Assert.Equal(new[] { true, false }, _vm.Root.Children[2].Children[0].Children.Select(c => c.IsVisible));
    }

    [Fact]
    public async Task Save_ThenLoadExisting_TicksTheSavedTagsAgain()
    {
        await ChooseAndConnect();
        await _vm.LoadExistingAsync();
        Assert.Equal("No saved selection", _vm.Status);

        _vm.Root!.Children[2].IsChecked = true;
        _vm.Root.Children[0].Children[0].IsChecked = true;
        await _vm.SaveAsync();
        Assert.Equal("Saved 3 tag(s)", _vm.Status);

        await _vm.ConnectAsync();
        await _vm.LoadExistingAsync();
        Assert.Equal("Loaded 3 tag(s)", _vm.Status);
        Assert.Equal(new[] { "Random.Int4", "Plant.Line1.Speed", "Plant.Line1.Running" },
            _vm.Root!.EnumerateLeafDescendants().Where(l => l.IsChecked == true).Select(l => l.FullPath));
        Assert.Equal("Matrikon.OPC.Simulation.1", (await new FileSelectionStore(_file).LoadAsync(default)).ServerProgId);
    }
}
