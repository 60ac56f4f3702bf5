using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Abstractions;

/// <summary>
/// Načítá a ukládá uživatelský výběr proměnných.
/// </summary>
public interface ISelectionStore
{
    /// <summary>
    /// Returns the saved selection of variables; SaveAsync stores a TagSelection in the same shape.
    /// </summary>
    Task<TagSelection> LoadAsync(CancellationToken ct);
    Task SaveAsync(TagSelection selection, CancellationToken ct);
}
