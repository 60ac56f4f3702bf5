namespace OpcUaWrapper.Core.Domain;

/// <summary>Identifikace proměnné: její OPC DA ItemId.</summary>
public sealed record TagId(string ItemId);
