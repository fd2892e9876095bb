/*
 * Bundle returned by a text import: the probe summary, the parsed text, barcode, shape and picture
 * elements, and any warnings. Every list defaults to empty rather than null.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwTextImportResult
{
    public BtwProbeResult Probe { get; init; } = new();
    public IReadOnlyList<BtwTextElement> TextObjects { get; init; } = Array.Empty<BtwTextElement>();
    public IReadOnlyList<BtwBarcodeElement> BarcodeObjects { get; init; } = Array.Empty<BtwBarcodeElement>();
    public IReadOnlyList<BtwShapeElement> ShapeObjects { get; init; } = Array.Empty<BtwShapeElement>();
    public IReadOnlyList<BtwPictureElement> PictureObjects { get; init; } = Array.Empty<BtwPictureElement>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
