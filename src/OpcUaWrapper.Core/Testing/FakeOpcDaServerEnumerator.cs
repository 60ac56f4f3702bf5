using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Testing;

/// <summary>
/// Lists the one simulation server whose tree FakeOpcDaClient.SampleMatrikonTree gives.
/// </summary>
public sealed class FakeOpcDaServerEnumerator : IOpcDaServerEnumerator
{
    public Task<IReadOnlyList<OpcDaServerInfo>> EnumerateAsync(string host, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<OpcDaServerInfo>>(new[]
        {
            new OpcDaServerInfo("Matrikon.OPC.Simulation.1", "Matrikon.OPC.Simulation", "Simulation server")
        });
}
