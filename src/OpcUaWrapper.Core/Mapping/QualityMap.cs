using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Mapping;

/// <summary>Kvalita OPC DA podle dvou horních bitů.</summary>
public static class QualityMap
{
    public static TagQuality FromDaQuality(byte quality) => (quality & 0xC0) switch
    {
        0xC0 => TagQuality.Good,
        0x40 => TagQuality.Uncertain,
        _ => TagQuality.Bad
    };
}
