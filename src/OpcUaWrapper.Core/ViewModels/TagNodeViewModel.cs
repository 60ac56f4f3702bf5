using CommunityToolkit.Mvvm.ComponentModel;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.ViewModels;

/// <summary>
/// One node of the configurator's tree with a three-state check: ticking a branch ticks everything
/// below it, and a branch shows true, false or null (mixed) from its children.
/// </summary>
public partial class TagNodeViewModel : ObservableObject
{
    private readonly TagNode _node;
    private readonly TagNodeViewModel? _parent;
    private bool _syncing;

    [ObservableProperty] private bool? _isChecked = false;
    [ObservableProperty] private bool _isVisible = true;

    public TagNodeViewModel(TagNode node, TagNodeViewModel? parent)
    {
        _node = node;
        _parent = parent;
        Children = node.Children.Select(c => new TagNodeViewModel(c, this)).ToArray();
    }

    public string BrowseName => _node.BrowseName;
    public string FullPath => _node.FullPath;
    public IReadOnlyList<TagNodeViewModel> Children { get; }

    partial void OnIsCheckedChanged(bool? value)
    {
        if (_syncing) return;
        // A branch is only mixed through its children: the check box's third click clears it.
        if (value is null && Children.Count > 0) { IsChecked = false; return; }
        if (value is bool b) SetBelow(b);
        _parent?.SyncFromChildren();
    }

    private void SetBelow(bool value)
    {
        foreach (var c in Children)
        {
            c.SetQuietly(value);
            c.SetBelow(value);
        }
    }

    private void SyncFromChildren()
    {
        SetQuietly(Children.All(c => c.IsChecked == true) ? true
            : Children.All(c => c.IsChecked == false) ? false : null);
        _parent?.SyncFromChildren();
    }

    private void SetQuietly(bool? value)
    {
        _syncing = true;
        IsChecked = value;
        _syncing = false;
    }

    /// <summary>Shows the nodes whose name contains the text, ignoring case, and their ancestors.</summary>
    public bool ApplyFilter(string text)
    {
        var childVisible = false;
        foreach (var c in Children) childVisible |= c.ApplyFilter(text);
        IsVisible = string.IsNullOrEmpty(text) || childVisible
            || BrowseName.Contains(text, StringComparison.OrdinalIgnoreCase);
        return IsVisible;
    }

    public IEnumerable<TagNodeViewModel> EnumerateLeafDescendants() =>
        Children.SelectMany(c => c._node.Kind == TagKind.Leaf ? new[] { c } : c.EnumerateLeafDescendants());
}
