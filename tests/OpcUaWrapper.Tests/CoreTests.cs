using System.ComponentModel.DataAnnotations;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Mapping;
using OpcUaWrapper.Core.Selection;
using OpcUaWrapper.Core.Testing;
using OpcUaWrapper.Core.ViewModels;

namespace OpcUaWrapper.Tests;

public class CoreTests
{
    [Fact]
    public void SparseMirror_SplitsSelectionIntoLeavesOfTheTreeAndMissing()
    {
        var sel = new TagSelection(1, "P", new[] { "Random.Int4", "Random", "Nope.X", "Bucket Brigade.String" });
        var r = SparseMirror.Validate(FakeOpcDaClient.SampleMatrikonTree(), sel);
        Assert.Equal(new[] { "Random.Int4", "Bucket Brigade.String" }, r.ResolvedTags);
        Assert.Equal(new[] { "Random", "Nope.X" }, r.MissingTags);
    }

    [Fact]
    public void QualityMap_UsesTheTwoTopBits()
    {
        Assert.Equal(TagQuality.Good, QualityMap.FromDaQuality(0xC0));
        Assert.Equal(TagQuality.Good, QualityMap.FromDaQuality(0xD8));
        Assert.Equal(TagQuality.Uncertain, QualityMap.FromDaQuality(0x54));
        Assert.Equal(TagQuality.Bad, QualityMap.FromDaQuality(0x18));
        Assert.Equal(TagQuality.Bad, QualityMap.FromDaQuality(0x80));
    }

    [Fact]
    public void VariantTypeMap_MapsScalarsAndOneDimensionalArraysOnly()
    {
        Assert.True(VariantTypeMap.TryMap(typeof(ushort), out var s));
        Assert.Equal(new UaType(UaBuiltInType.UInt16, ValueRank.Scalar), s);
        Assert.True(VariantTypeMap.TryMap(typeof(DateTime[]), out var a));
        Assert.Equal(new UaType(UaBuiltInType.DateTime, ValueRank.OneDimension), a);
        Assert.False(VariantTypeMap.TryMap(typeof(decimal), out _));
        Assert.False(VariantTypeMap.TryMap(typeof(int[,]), out _));
    }

    [Fact]
    public async Task FileSelectionStore_RoundTripsAndRejectsMissingOrInvalidFiles()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var store = new FileSelectionStore(path);
        Assert.Null(await store.LoadAsync(default));

        await store.SaveAsync(new TagSelection(1, "Sim.1", new[] { "A.B", "C" }), default);
        var loaded = await store.LoadAsync(default);
        Assert.Equal("Sim.1", loaded.ServerProgId);
        Assert.Equal(new[] { "A.B", "C" }, loaded.Tags);

        File.WriteAllText(path, """{ "Version": 0, "ServerProgId": "Sim.1", "Tags": [] }""");
        await Assert.ThrowsAsync<ValidationException>(() => store.LoadAsync(default));
        File.Delete(path);
    }

    [Fact]
    public void TagNodeViewModel_PropagatesChecksDownAndStateUp()
    {
        var root = new TagNodeViewModel(FakeOpcDaClient.SampleMatrikonTree(), null);
        var random = root.Children[0];
        random.IsChecked = true;
        Assert.All(random.Children, c => Assert.True(c.IsChecked));
        Assert.Null(root.IsChecked);

        root.Children[1].Children[0].IsChecked = true;
        Assert.Null(root.Children[1].IsChecked);
        root.Children[1].Children[1].IsChecked = true;
        Assert.True(root.Children[1].IsChecked);
        Assert.True(root.IsChecked);

        root.IsChecked = null;
        Assert.All(root.EnumerateLeafDescendants(), l => Assert.False(l.IsChecked));
        Assert.Equal(new bool?[] { false, false, false }, new[] { root.IsChecked, random.IsChecked, root.Children[1].IsChecked });
    }

    [Fact]
    public void TagNodeViewModel_FilterKeepsMatchesAndTheirBranches()
    {
        var root = new TagNodeViewModel(FakeOpcDaClient.SampleMatrikonTree(), null);
        root.ApplyFilter("int");
        Assert.True(root.Children[0].IsVisible);
        Assert.Equal(new[] { true, false }, root.Children[0].Children.Select(c => c.IsVisible));
        Assert.Equal(new[] { true, false }, root.Children[1].Children.Select(c => c.IsVisible));

        root.ApplyFilter("");
        Assert.All(root.EnumerateLeafDescendants(), l => Assert.True(l.IsVisible));
    }
}
