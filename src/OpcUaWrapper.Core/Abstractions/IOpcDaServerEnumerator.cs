using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Abstractions;

/// <summary>
/// Enumerace registrovaných OPC DA serverů na zadaném hostu.
/// </summary>
public interface IOpcDaServerEnumerator
{
    /// <summary>
    /// Returns the servers registered on the given host; the host string is passed through
    /// unchanged.
    /// </summary>
    Task<IReadOnlyList<OpcDaServerInfo>> EnumerateAsync(string host, CancellationToken ct);
}
