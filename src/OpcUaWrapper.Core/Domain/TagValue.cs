namespace OpcUaWrapper.Core.Domain;

/// <summary>Kvalita poslední hodnoty z PLC.</summary>
public enum TagQuality
{
    /// <summary>
    /// The declared order is Good, Uncertain, Bad, so Good is the default value of a TagValue
    /// quality that was never set.
    /// </summary>
    Good,
    Uncertain,
    Bad
}

/// <summary>
/// Jedna aktuální hodnota proměnné z PLC (push z DA).
/// </summary>
/// <param name="Id">Identifikace proměnné.</param>
/// <param name="Value">Hodnota (typ podle datového typu proměnné v PLC).</param>
/// <param name="Quality">Kvalita hodnoty.</param>
/// <param name="SourceTimestampUtc">Čas vzorku podle serveru.</param>
public sealed record TagValue(
    TagId Id,
    object? Value,
    TagQuality Quality,
    DateTime SourceTimestampUtc);
