namespace OpcUaWrapper.Core.Domain;

/// <summary>Rozlišení uzlu ve stromu proměnných DA.</summary>
public enum TagKind
{
    /// <summary>Folder / organizační skupina.</summary>
    Branch,
    /// <summary>Skutečná proměnná (OPC item) s aktuální hodnotou.</summary>
    Leaf
}
