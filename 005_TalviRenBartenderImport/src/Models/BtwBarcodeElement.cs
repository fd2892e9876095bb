/*
 * Immutable description of one barcode placed on a label, paired with an enum of the symbologies
 * it can hold; every value is set once through init accessors.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwBarcodeElement
{
    public string Name { get; init; } = string.Empty;
    public string Data { get; init; } = string.Empty;
    public string FieldName { get; init; } = string.Empty;
    public BtwBarcodeSymbology Symbology { get; init; }
    /// <summary>
    /// True only when FieldName has at least one non-whitespace character, so a field name made
    /// only of spaces leaves the barcode unbound.
    /// </summary>
    public bool IsFieldBound => !string.IsNullOrWhiteSpace(FieldName);
    public int XMils { get; init; }
    public int YMils { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    /// <summary>
    /// Stays null unless a module width is supplied.
    /// </summary>
    public double? ModuleWidthMm { get; init; }
    public bool ShowHumanReadableText { get; init; } = true;
    public bool HumanReadableBold { get; init; }
    public bool HumanReadableItalic { get; init; }
    public bool HumanReadableUnderline { get; init; }
    public string HumanReadableFontFamily { get; init; } = "Arial";
    public double HumanReadableFontSizePoints { get; init; } = 9;
}

public enum BtwBarcodeSymbology
{
    Unknown,
    Code128,
    Ean13,
    Ean8,
    UpcA,
    UpcE,
}
