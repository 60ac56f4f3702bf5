// Stand-in for the OPC UA stack's basic types (not served here); ids and codes carry their numbers
// from the OPC UA specification.
using System.Reflection;

namespace Opc.Ua;

public interface ISystemContext { }

public sealed record NodeId(object Identifier, ushort NamespaceIndex = 0)
{
    public override string ToString() =>
        (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + (Identifier is string ? "s=" : "i=") + Identifier;
}

public sealed record QualifiedName(string Name, ushort NamespaceIndex = 0);

public sealed record LocalizedText(string Text)
{
    public static implicit operator LocalizedText(string text) => new(text);
    public override string ToString() => Text;
}

/// <summary>
/// An empty struct here; the real NumericRange holds and applies index ranges, while this stub's
/// server always passes default.
/// </summary>
public readonly struct NumericRange { }

public interface IReference { }

public sealed record NodeStateReference(NodeId ReferenceTypeId, bool IsInverse, NodeId TargetId) : IReference;

public readonly record struct StatusCode(uint Code)
{
    public static implicit operator StatusCode(uint code) => new(code);
    public bool IsGood => Code >> 30 == 0;
    public override string ToString() => StatusCodes.Name(Code);
}

public sealed class ServiceResult
{
    public static readonly ServiceResult Good = new(StatusCodes.Good);

    public ServiceResult(StatusCode code) => StatusCode = code;
    public StatusCode StatusCode { get; }
    public static implicit operator ServiceResult(uint code) => new(code);
}

public static class StatusCodes
{
    public const uint Good = 0x00000000;
    public const uint Uncertain = 0x40000000;
    public const uint Bad = 0x80000000;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadWaitingForInitialData = 0x80320000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadTypeMismatch = 0x80740000;

    /// <summary>
    /// Names come only from this class's public constants, so any other code prints as eight hex
    /// digits, while the real StatusCodes class lists every code of the specification.
    /// </summary>
    private static readonly Dictionary<uint, string> Names = typeof(StatusCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .ToDictionary(f => (uint)f.GetValue(null)!, f => f.Name);

    public static string Name(uint code) => Names.TryGetValue(code, out var name) ? name : $"0x{code:X8}";
}

public static class ObjectIds
{
    public static readonly NodeId ObjectsFolder = new(85u);
}

public static class ObjectTypeIds
{
    public static readonly NodeId FolderType = new(61u);
}

public static class ReferenceTypeIds
{
    public static readonly NodeId Organizes = new(35u);
}

public static class DataTypeIds
{
    public static readonly NodeId Boolean = new(1u);
    public static readonly NodeId SByte = new(2u);
    public static readonly NodeId Byte = new(3u);
    public static readonly NodeId Int16 = new(4u);
    public static readonly NodeId UInt16 = new(5u);
    public static readonly NodeId Int32 = new(6u);
    public static readonly NodeId UInt32 = new(7u);
    public static readonly NodeId Int64 = new(8u);
    public static readonly NodeId UInt64 = new(9u);
    public static readonly NodeId Float = new(10u);
    public static readonly NodeId Double = new(11u);
    public static readonly NodeId String = new(12u);
    public static readonly NodeId DateTime = new(13u);
    public static readonly NodeId BaseDataType = new(24u);
}

public static class ValueRanks
{
    public const int Scalar = -1;
}

public static class AccessLevels
{
    public const byte CurrentRead = 1;
    public const byte CurrentWrite = 2;
}
