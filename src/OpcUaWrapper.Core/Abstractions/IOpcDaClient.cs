using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Abstractions;

/// <summary>
/// Klient pro jedno OPC DA (COM) spojení s PLC.
/// Neexistují metody ReadValue/ReadBatch — jediné čtení je přes SubscribeAsync/DataChanged.
/// </summary>
public interface IOpcDaClient : IAsyncDisposable
{
    /// <summary>Fyzické navázání spojení.</summary>
    Task ConnectAsync(CancellationToken ct);

    /// <summary>Prozkoumá strom proměnných v PLC.</summary>
    Task<TagNode> BrowseAsync(CancellationToken ct);

    /// <summary>
    /// Subscribe na danou množinu tagů. Od tohoto okamžiku PLC tlačí změny
    /// do <see cref="DataChanged"/>.
    /// </summary>
    Task SubscribeAsync(IEnumerable<TagId> tags, int updateRateMs, CancellationToken ct);

    /// <summary>
    /// PUSH. Dávka změněných hodnot přihlášených proměnných.
    /// </summary>
    event EventHandler<IReadOnlyList<TagValue>> DataChanged;

    /// <summary>Zápis do PLC.</summary>
    Task<IReadOnlyList<WriteResult>> WriteAsync(
        IReadOnlyList<WriteRequest> writes,
        CancellationToken ct);

    /// <summary>Změna stavu spojení s PLC.</summary>
    event EventHandler<DaConnectionState> ConnectionStateChanged;

    /// <summary>
    /// Výsledek validace vybrané proměnné proti PLC.
    /// </summary>
    event EventHandler<SelectionValidationResult> SelectionValidated;
}
