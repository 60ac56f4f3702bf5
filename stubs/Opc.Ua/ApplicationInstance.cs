// Stand-in for the OPC UA stack's application instance (not served here).
using Opc.Ua.Server;

namespace Opc.Ua.Configuration;

public sealed class ApplicationInstance
{
    public string ApplicationName { get; set; } = "";
    public ApplicationType ApplicationType { get; set; }
    public ApplicationConfiguration ApplicationConfiguration { get; set; } = new();

    /// <summary>The stand-in's endpoint has no security, so there is no certificate to check.</summary>
    public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize) => Task.FromResult(true);

    public Task Start(StandardServer server)
    {
        server.Start(ApplicationConfiguration);
        return Task.CompletedTask;
    }
}
