// Stand-in for the OPC UA stack's configuration (not served here): plain holders of what
// UaServerHost sets; only the first base address is read, for the text endpoint's port.
namespace Opc.Ua;

public enum ApplicationType { Server }
public enum MessageSecurityMode { SignAndEncrypt }
public enum UserTokenType { Anonymous }

/// <summary>
/// Only ApplicationUri and the first base address are read by this stub's server; the real stack
/// also builds and guards its endpoints from the security settings, quotas and token policies.
/// </summary>
public sealed class ApplicationConfiguration
{
    public string ApplicationName { get; set; } = "";
    public string ApplicationUri { get; set; } = "";
    public ApplicationType ApplicationType { get; set; }
    public SecurityConfiguration? SecurityConfiguration { get; set; }
    public TransportQuotas? TransportQuotas { get; set; }
    public ServerConfiguration ServerConfiguration { get; set; } = new();
    public TraceConfiguration? TraceConfiguration { get; set; }
}

public sealed class SecurityConfiguration
{
    public CertificateIdentifier? ApplicationCertificate { get; set; }
    public CertificateTrustList? TrustedIssuerCertificates { get; set; }
    public CertificateTrustList? TrustedPeerCertificates { get; set; }
    public CertificateTrustList? RejectedCertificateStore { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
    public bool AddAppCertToTrustedStore { get; set; }
}

public class CertificateTrustList
{
    public string StoreType { get; set; } = "";
    public string StorePath { get; set; } = "";
}

public sealed class CertificateIdentifier : CertificateTrustList
{
    public string SubjectName { get; set; } = "";
}

public sealed class TransportQuotas
{
    public int OperationTimeout { get; set; }
}

public sealed class ServerConfiguration
{
    public List<string> BaseAddresses { get; } = new();
    public List<ServerSecurityPolicy> SecurityPolicies { get; } = new();
    public List<UserTokenPolicy> UserTokenPolicies { get; } = new();
    public int MinRequestThreadCount { get; set; }
    public int MaxRequestThreadCount { get; set; }
    public int MaxQueuedRequestCount { get; set; }
}

public sealed class ServerSecurityPolicy
{
    public MessageSecurityMode SecurityMode { get; set; }
    public string SecurityPolicyUri { get; set; } = "";
}

public sealed record UserTokenPolicy(UserTokenType TokenType);

public sealed class TraceConfiguration { }
