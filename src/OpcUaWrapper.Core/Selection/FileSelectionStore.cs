/*
 * Persists the tag selection as indented JSON at a path fixed at construction: LoadAsync reads and
 * validates it, SaveAsync overwrites it.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using OpcUaWrapper.Core.Abstractions;
using OpcUaWrapper.Core.Domain;

namespace OpcUaWrapper.Core.Selection;

/// <summary>
/// Výběr proměnných jako soubor JSON; chybějící soubor znamená žádný výběr (null).
/// </summary>
public sealed class FileSelectionStore : ISelectionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _filePath;

    public FileSelectionStore(string filePath) => _filePath = filePath;

    public async Task<TagSelection> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath)) return null!;
        await using var stream = File.OpenRead(_filePath);
        // A file holding the JSON literal null deserializes to null and throws
        // InvalidDataException instead of counting as no selection.
        var selection = await JsonSerializer.DeserializeAsync<TagSelection>(stream, Json, ct)
            ?? throw new InvalidDataException("Selection file holds no selection: " + _filePath);
        // Checks the data-annotation attributes on all properties and throws ValidationException
        // on the first failure.
        Validator.ValidateObject(selection, new ValidationContext(selection), validateAllProperties: true);
        return selection;
    }

    public async Task SaveAsync(TagSelection selection, CancellationToken ct)
    {
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, selection, Json, ct);
    }
}
