/*
 * Drives the main window. Discover fills Servers with the DA servers found on localhost, and
 * picking one stores its ProgId in the shared options. Connect then connects the client, browses
 * its tag tree and wraps it as Root. Load and Save map between the checked leaves of Root and a
 * stored selection of full tag paths, and do nothing until Connect has produced a Root. Search
 * text filters Root as it changes. Discover and Connect catch any exception and show it in Status
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;
using OpcUaWrapper.Core.Options;

namespace OpcUaWrapper.Core.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IOpcDaClient _client;
    private readonly IOpcDaServerEnumerator _enumerator;
    private readonly ISelectionStore _store;
    private readonly OpcDaOptions _options;

    public ObservableCollection<OpcDaServerInfo> Servers { get; } = new();

    [ObservableProperty] private TagNodeViewModel? _root;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _status = "Idle";
    [ObservableProperty] private OpcDaServerInfo? _selectedServer;

    public MainWindowViewModel(IOpcDaClient client, IOpcDaServerEnumerator enumerator,
                               ISelectionStore store, OpcDaOptions options)
    {
        _client = client;
        _enumerator = enumerator;
        _store = store;
        _options = options;
    }

    [RelayCommand]
    public async Task DiscoverAsync(CancellationToken ct = default)
    {
        try
        {
            Status = "Discovering local DA servers...";
            var list = await _enumerator.EnumerateAsync("localhost", ct);
            // Cleared only after enumeration succeeds, so a failed or cancelled discovery leaves
            // the previous list in place.
            Servers.Clear();
            foreach (var s in list) Servers.Add(s);
            Status = list.Count == 0
                ? "No OPC-DA servers found on localhost"
                : $"Found {list.Count} server(s)";
        }
        catch (Exception ex)
        {
            Status = "Discover failed: " + FlattenMessages(ex);
        }
    }

    /// <summary>
    /// Joins the type name and message of the exception and each inner exception, outermost first.
    /// For example, an InvalidOperationException wrapping a TimeoutException gives
    /// "InvalidOperationException: a → TimeoutException: b".
    /// </summary>
    private static string FlattenMessages(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
            parts.Add(cur.GetType().Name + ": " + cur.Message);
        return string.Join(" → ", parts);
    }

    [RelayCommand]
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        try
        {
            // Connecting needs a ProgId, normally set when a server is chosen in
            // OnSelectedServerChanged; a blank or whitespace one stops here without calling the
            // client.
            if (string.IsNullOrWhiteSpace(_options.ServerProgId))
            {
                Status = "No server selected. Click Discover and choose one.";
                return;
            }

            Status = "Connecting to " + _options.ServerProgId + "...";
            await _client.ConnectAsync(ct);
            var tree = await _client.BrowseAsync(ct);
            Root = new TagNodeViewModel(tree, null);
            Status = "Connected";
        }
        catch (Exception ex)
        {
            Status = "Connect failed: " + FlattenMessages(ex);
        }
    }

    [RelayCommand]
    public async Task LoadExistingAsync(CancellationToken ct = default)
    {
        if (Root is null) return;
        var sel = await _store.LoadAsync(ct);
        if (sel is null) { Status = "No saved selection"; return; }
        // Every leaf is assigned, so a leaf missing from the saved tags becomes unchecked. Saved
        // paths that are not in the tree are ignored, though the status still counts them.
        var desired = new HashSet<string>(sel.Tags, StringComparer.Ordinal);
        foreach (var leaf in Root.EnumerateLeafDescendants())
            leaf.IsChecked = desired.Contains(leaf.FullPath);
        Status = $"Loaded {sel.Tags.Count} tag(s)";
    }

    [RelayCommand]
    public async Task SaveAsync(CancellationToken ct = default)
    {
        if (Root is null) return;
        var tags = Root.EnumerateLeafDescendants()
                       .Where(l => l.IsChecked == true)
                       .Select(l => l.FullPath)
                       .ToArray();
        var sel = new TagSelection(1, _options.ServerProgId, tags);
        await _store.SaveAsync(sel, ct);
        Status = $"Saved {tags.Length} tag(s)";
    }

    partial void OnSearchTextChanged(string value) => Root?.ApplyFilter(value);

    partial void OnSelectedServerChanged(OpcDaServerInfo? value)
    {
        if (value is null) return;
        _options.ServerProgId = value.ProgId;
        Status = "Server: " + value.ProgId;
    }
}
