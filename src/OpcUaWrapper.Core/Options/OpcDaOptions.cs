namespace OpcUaWrapper.Core.Options;

/// <summary>Sekce "OpcDa" v appsettings.json.</summary>
public sealed class OpcDaOptions
{
    public string ServerProgId { get; set; } = "";
    public int UpdateRateMs { get; set; } = 1000;
    public ReconnectOptions Reconnect { get; set; } = new();
}

/// <summary>Backoff mezi pokusy o spojení.</summary>
public sealed class ReconnectOptions
{
    public int InitialDelayMs { get; set; } = 1000;
    public int MaxDelayMs { get; set; } = 30000;
}
