/*
 * Turns a label's barcode object into an encoding request in which every setting the chosen
 * symbology cannot use is replaced by a fixed default. The one-argument FromObject takes the
 * object's resolved data and passes it to the two-argument form, which does all the work.
 */
using TalviRen.Core.Models;

namespace TalviRen.Barcode;

/// <summary>
/// Represents the normalized input required to encode barcode data into a renderable matrix.
/// </summary>
public sealed record BarcodeEncodingRequest(
    string Data,
    BarcodeSymbology Symbology,
    string CharacterSet,
    BarcodeErrorCorrectionLevel ErrorCorrectionLevel,
    bool IsGs1)
{
    /// <summary>
    /// Creates a normalized encoding request from a barcode label object using its current data source.
    /// </summary>
    /// <param name="barcodeObject">The barcode object to encode.</param>
    /// <returns>The normalized encoding request.</returns>
    public static BarcodeEncodingRequest FromObject(BarcodeObject barcodeObject)
    {
        ArgumentNullException.ThrowIfNull(barcodeObject);

        return FromObject(barcodeObject, barcodeObject.GetResolvedData());
    }

    /// <summary>
    /// Creates a normalized encoding request from a barcode label object using explicit resolved data.
    /// </summary>
    /// <param name="barcodeObject">The barcode object to encode.</param>
    /// <param name="resolvedData">The data to encode.</param>
    /// <returns>The normalized encoding request.</returns>
    public static BarcodeEncodingRequest FromObject(BarcodeObject barcodeObject, string? resolvedData)
    {
        ArgumentNullException.ThrowIfNull(barcodeObject);

        // Capabilities come from BarcodeCatalog.Get, so a symbology without a catalog entry is
        // normalized with the Code 128 flags, while Symbology itself is copied unchanged.
        var capabilities = BarcodeCatalog.Get(barcodeObject.Symbology);

        // For example, a Code 39 label with character set "Shift_JIS" gets "UTF-8", since Code 39
        // lacks character-set support. A QR Code label with " ISO-8859-1 " keeps "ISO-8859-1"
        // after trimming.
        var normalizedCharacterSet = capabilities.SupportsCharacterSet
            ? NormalizeCharacterSet(barcodeObject.CharacterSet)
            : "UTF-8";

        // Data Matrix lists no error-correction support, so its request always carries Medium,
        // whatever level the object holds.
        var normalizedErrorCorrection = capabilities.SupportsErrorCorrection
            ? barcodeObject.ErrorCorrectionLevel
            : BarcodeErrorCorrectionLevel.Medium;

        // GS1 survives only when the symbology allows it and the object asks for it, so a Code 39
        // object with IsGs1 set yields false.
        var normalizedGs1 = capabilities.SupportsGs1 && barcodeObject.IsGs1;

        // A null resolvedData becomes an empty string, so Data is never null.
        return new BarcodeEncodingRequest(
            Data: resolvedData ?? string.Empty,
            Symbology: barcodeObject.Symbology,
            CharacterSet: normalizedCharacterSet,
            ErrorCorrectionLevel: normalizedErrorCorrection,
            IsGs1: normalizedGs1);
    }

    private static string NormalizeCharacterSet(string characterSet)
    {
        // Null, empty or whitespace-only input falls back to UTF-8, and anything else loses its
        // surrounding spaces.
        return string.IsNullOrWhiteSpace(characterSet)
            ? "UTF-8"
            : characterSet.Trim();
    }
}
