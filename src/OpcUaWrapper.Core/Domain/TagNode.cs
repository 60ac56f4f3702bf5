namespace OpcUaWrapper.Core.Domain;

/// <summary>Uzel stromu proměnných DA; FullPath je ItemId.</summary>
public sealed record TagNode(string BrowseName, string FullPath, TagKind Kind, IReadOnlyList<TagNode> Children);
