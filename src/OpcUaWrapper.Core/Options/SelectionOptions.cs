namespace OpcUaWrapper.Core.Options;

/// <summary>Sekce "Selection" v appsettings.json.</summary>
public sealed class SelectionOptions
{
    public string FilePath { get; set; } = "selection.json";
}
