namespace OpcUaWrapper.Core.Domain;

/// <summary>Požadavek na zápis hodnoty do jedné proměnné.</summary>
/// <param name="Id">Cílová proměnná.</param>
/// <param name="Value">Hodnota k zápisu.</param>
public sealed record WriteRequest(TagId Id, object? Value);

/// <summary>Výsledek zápisu, navázaný na Id z požadavku.</summary>
/// <param name="Id">Kam zápis směřoval.</param>
/// <param name="Success">Úspěch OPC write.</param>
/// <param name="ErrorCode">Kód chyby zápisu.</param>
public sealed record WriteResult(TagId Id, bool Success, string? ErrorCode);
