using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace OpcUaWrapper.Core.Domain;

/// <summary>
/// Represents a selection of OPC DA tags to be monitored.
/// </summary>
/// <param name="Version">Configuration version.</param>
/// <param name="ServerProgId">The PROGID of the OPC DA server.</param>
/// <param name="Tags">The list of tag names.</param>
public sealed record TagSelection(
    [property: Range(1, int.MaxValue)] int Version,
    [property: Required] string ServerProgId,
    [property: Required] IReadOnlyList<string> Tags
);
