/*
 * Maps the CLR type of a DA value to a UA built-in type: a listed type maps as a scalar, a
 * one-dimensional array of one as ValueRank.OneDimension, and anything else fails with ua null.
 */
namespace OpcUaWrapper.Core.Mapping;

/// <summary>CLR typ hodnoty z DA na datový typ OPC UA.</summary>
public static class VariantTypeMap
{
    private static readonly Dictionary<Type, UaBuiltInType> Scalars = new()
    {
        [typeof(bool)] = UaBuiltInType.Boolean,
        [typeof(sbyte)] = UaBuiltInType.SByte,
        [typeof(byte)] = UaBuiltInType.Byte,
        [typeof(short)] = UaBuiltInType.Int16,
        [typeof(ushort)] = UaBuiltInType.UInt16,
        [typeof(int)] = UaBuiltInType.Int32,
        [typeof(uint)] = UaBuiltInType.UInt32,
        [typeof(long)] = UaBuiltInType.Int64,
        [typeof(ulong)] = UaBuiltInType.UInt64,
        [typeof(float)] = UaBuiltInType.Float,
        [typeof(double)] = UaBuiltInType.Double,
        [typeof(string)] = UaBuiltInType.String,
        [typeof(DateTime)] = UaBuiltInType.DateTime
    };

    public static bool TryMap(Type type, out UaType? ua)
    {
        ua = null;
        if (Scalars.TryGetValue(type, out var t)) ua = new UaType(t, ValueRank.Scalar);
        else if (type.IsArray && type.GetArrayRank() == 1 && Scalars.TryGetValue(type.GetElementType()!, out t))
            ua = new UaType(t, ValueRank.OneDimension);
        return ua is not null;
    }
}
