/*
 * Record of one object found while probing a file, with its kind, nesting and parent details.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwObjectProbe
{
    public BtwObjectKind Kind { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Symbology { get; init; } = string.Empty;
    public string ParentName { get; init; } = string.Empty;
    /// <summary>
    /// Nested objects are left out of the probe result's text and barcode counts.
    /// </summary>
    public bool IsNested { get; init; }
    public bool HasSerializationTransform { get; init; }
}

public enum BtwObjectKind
{
    Unknown,
    Text,
    Barcode,
}
