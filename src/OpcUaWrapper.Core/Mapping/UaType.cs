namespace OpcUaWrapper.Core.Mapping;

/// <summary>Skalární datový typ OPC UA.</summary>
public enum UaBuiltInType
{
    Boolean,
    SByte,
    Byte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Float,
    Double,
    String,
    DateTime
}

/// <summary>Rank hodnoty: skalární nebo jednorozměrné pole.</summary>
public enum ValueRank
{
    /// <summary>
    /// The numbers are the OPC UA ValueRank codes, so -1 for a scalar and 1 for a one-dimensional
    /// array.
    /// </summary>
    Scalar = -1,
    OneDimension = 1
}

/// <summary>Datový typ a rank proměnné OPC UA.</summary>
public readonly record struct UaType(UaBuiltInType BuiltInType, ValueRank ValueRank);
