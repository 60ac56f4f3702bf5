namespace OpcUaWrapper.Core.Domain;

/// <summary>Registrovaný OPC DA server.</summary>
public sealed record OpcDaServerInfo(string ProgId, string VendorIndependentProgId, string UserType);
