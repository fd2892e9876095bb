/*
 * Summary of a probed label file: version and printer details, template counts and size, the
 * payload's offset and length, and the objects and database connections found. Object counts and
 * serialization candidate names are worked out from the Objects list each time they are read, not
 * stored.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwProbeResult
{
    public string SourcePath { get; init; } = string.Empty;
    public string ApplicationVersion { get; init; } = string.Empty;
    public string Build { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public string CompatibleVersion { get; init; } = string.Empty;
    public string ArchiveVersion { get; init; } = string.Empty;
    public string PrinterName { get; init; } = string.Empty;
    public string PrinterModel { get; init; } = string.Empty;
    public string PrinterPort { get; init; } = string.Empty;
    public string PrinterDriverVersion { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int TemplateCount { get; init; }
    public int DataEntryFormCount { get; init; }
    public double? TemplateWidthMm { get; init; }
    public double? TemplateHeightMm { get; init; }
    public int PayloadOffset { get; init; }
    public int PayloadLength { get; init; }
    public IReadOnlyList<BtwObjectProbe> Objects { get; init; } = Array.Empty<BtwObjectProbe>();
    public IReadOnlyList<BtwDatabaseProbe> Databases { get; init; } = Array.Empty<BtwDatabaseProbe>();

    /// <summary>
    /// Counts only top-level text objects: an object with IsNested set is skipped here even if its
    /// kind is Text, and NestedObjectCount counts it instead.
    /// </summary>
    public int TextObjectCount => Objects.Count(x => x.Kind == BtwObjectKind.Text && !x.IsNested);
    public int BarcodeObjectCount => Objects.Count(x => x.Kind == BtwObjectKind.Barcode && !x.IsNested);
    public int NestedObjectCount => Objects.Count(x => x.IsNested);
    /// <summary>
    /// Builds a new array on every read, in list order, and keeps duplicate names.
    /// </summary>
    public IReadOnlyList<string> SerializationCandidateObjectNames => Objects
        .Where(x => x.HasSerializationTransform)
        .Select(x => x.Name)
        .ToArray();
}
