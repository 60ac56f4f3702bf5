// Stand-in for TitaniumAS.Opc.Client (not served here): server URLs, enumeration and HRESULTs.
namespace TitaniumAS.Opc.Client.Common;

public static class UrlBuilder
{
    public static Uri Build(string progId, string? host) =>
        new("opcda://" + (host ?? "localhost") + "/" + Uri.EscapeDataString(progId));
}

public enum OpcServerCategory { OpcDaServers }

public sealed record OpcServerDescription(string? ProgId, string? VendorIndependentProgId, string? UserType);

/// <summary>Lists the servers of the simulation file; every host sees the same ones.</summary>
public sealed class OpcServerEnumeratorAuto
{
    public OpcServerDescription[] Enumerate(string? host, OpcServerCategory category) =>
        SimulatedDaServer.LoadAll()
            .Select(s => new OpcServerDescription(s.ProgId, s.VendorIndependentProgId, s.UserType))
            .ToArray();
}

public readonly struct HRESULT
{
    public static readonly HRESULT S_OK = new(0);
    public static readonly HRESULT OPC_E_BADTYPE = new(unchecked((int)0xC0040004));

    private readonly int _value;
    public HRESULT(int value) => _value = value;
    public bool Succeeded => _value >= 0;
    public static explicit operator int(HRESULT hr) => hr._value;
}
