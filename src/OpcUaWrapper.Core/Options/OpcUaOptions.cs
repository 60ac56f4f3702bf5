/*
 * Defaults apply for any key the bound section omits; the endpoint defaults to port 4840 on
 * localhost.
 */
namespace OpcUaWrapper.Core.Options;

/// <summary>Sekce "OpcUa" v appsettings.json.</summary>
public sealed class OpcUaOptions
{
    public string ApplicationName { get; set; } = "OpcUaWrapper";
    public string EndpointUrl { get; set; } = "opc.tcp://localhost:4840/OpcUaWrapper";
    public string PkiBasePath { get; set; } = "pki";
}
