/*
 * Splits a selection into ItemIds that are leaves of the browsed DA tree and those that are not,
 * each list keeping selection order.
 */
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Mapping;

/// <summary>Porovná výběr se stromem z DA browse.</summary>
public static class SparseMirror
{
    public static SelectionValidationResult Validate(TagNode tree, TagSelection selection)
    {
        // Ordinal: case-only differences and selected branches both end up missing.
        var leaves = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<TagNode>();
        stack.Push(tree);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n.Kind == TagKind.Leaf) leaves.Add(n.FullPath);
            foreach (var c in n.Children) stack.Push(c);
        }
        return new SelectionValidationResult(
            selection.Tags.Where(leaves.Contains).ToArray(),
            selection.Tags.Where(t => !leaves.Contains(t)).ToArray());
    }
}
