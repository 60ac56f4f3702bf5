namespace OpcUaWrapper.Core.Domain;

/// <summary>Stav fyzického spojení s OPC DA serverem.</summary>
public enum DaConnectionState
{
    /// <summary>
    /// Disconnected is listed first, so a state that was never set reads as Disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Faulted
}
