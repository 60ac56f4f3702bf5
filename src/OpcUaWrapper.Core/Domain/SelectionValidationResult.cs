namespace OpcUaWrapper.Core.Domain;

/// <summary>Vybrané ItemId rozdělené na nalezené a chybějící v DA browse, v pořadí výběru.</summary>
public sealed record SelectionValidationResult(IReadOnlyList<string> ResolvedTags, IReadOnlyList<string> MissingTags);
