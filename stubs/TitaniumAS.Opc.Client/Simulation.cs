// Stand-in for TitaniumAS.Opc.Client (not served here): OPC DA is COM, which this machine lacks, so
// the API below runs over plain simulated DA servers read from a JSON file.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TitaniumAS.Opc.Client;

/// <summary>Nothing to set up: the stand-in has no COM security.</summary>
public static class Bootstrap
{
    public static void Initialize() { }
}

/// <summary>
/// One simulated DA server: its item ids in file order and their current values. The servers come
/// from the file named by OPCDA_SIMULATION, else opcda-simulation.json beside this assembly.
/// </summary>
internal sealed class SimulatedDaServer
{
    public required string ProgId { get; init; }
    public required string VendorIndependentProgId { get; init; }
    public required string UserType { get; init; }
    public required List<string> ItemIds { get; init; }
    public required Dictionary<string, object> Values { get; init; }

    public static string FilePath => Environment.GetEnvironmentVariable("OPCDA_SIMULATION") is { Length: > 0 } path
        ? path
        : Path.Combine(Path.GetDirectoryName(typeof(SimulatedDaServer).Assembly.Location)!, "opcda-simulation.json");

    public static List<SimulatedDaServer> LoadAll()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
        return doc.RootElement.GetProperty("Servers").EnumerateArray().Select(s =>
        {
            var items = s.GetProperty("Items").EnumerateObject().ToList();
            return new SimulatedDaServer
            {
                ProgId = s.GetProperty("ProgId").GetString()!,
                VendorIndependentProgId = s.GetProperty("VendorIndependentProgId").GetString()!,
                UserType = s.GetProperty("UserType").GetString()!,
                ItemIds = items.Select(i => i.Name).ToList(),
                Values = items.ToDictionary(i => i.Name, i => ToValue(i.Value), StringComparer.Ordinal)
            };
        }).ToList();
    }

    /// <summary>Throws as COM does for a ProgId that no server registered.</summary>
    public static SimulatedDaServer Find(string progId) =>
        LoadAll().FirstOrDefault(s => s.ProgId == progId)
        ?? throw new COMException($"Class not registered: '{progId}'", unchecked((int)0x80040154));

    /// <summary>Shuts the named server down, as when its process ends: each connection to it drops.</summary>
    internal static void ShutDown(string progId) => ShuttingDown?.Invoke(progId);
    internal static event Action<string>? ShuttingDown;

    private static object ToValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt32(out var i) ? (object)i : e.GetDouble(),
        JsonValueKind.String => e.GetString()!,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new InvalidDataException($"Unsupported item value {e} in {FilePath}")
    };
}
