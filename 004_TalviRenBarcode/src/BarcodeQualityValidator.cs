/*
 * Produces a print-readiness report for a barcode object. Its resolved data goes through
 * BarcodeDataValidator, the supplied encoder, and BarcodePrintSizingCalculator, which sizes the
 * matrix against the printer DPI and the height left after human-readable text. Any failure along
 * that chain returns an Invalid report carrying whatever matrix and sizing were already produced.
 * On success the sizing quality is the starting level. Quiet-zone and QR-logo findings can only
 * lower it to Warning, and each step appends a note explaining the result.
 */
using TalviRen.Core.Models;

namespace TalviRen.Barcode;

/// <summary>
/// Combines three checks on a barcode object: the data against its symbology, the encoded module
/// matrix, and the sizing of that matrix at the printer's resolution.
/// </summary>
public static class BarcodeQualityValidator
{
    private const double PointsPerInch = 72.0;
    private const double MillimetersPerInch = 25.4;

    public static BarcodeQualityReport Validate(
        BarcodeObject barcodeObject,
        IBarcodeEncoder encoder,
        int targetDpi,
        double availableWidthMm,
        double intrinsicHeightMm)
    {
        ArgumentNullException.ThrowIfNull(barcodeObject);
        ArgumentNullException.ThrowIfNull(encoder);

        string resolved = barcodeObject.GetResolvedData();
        var request = BarcodeEncodingRequest.FromObject(barcodeObject, resolved);
        string? validationError = BarcodeDataValidator.Validate(request);
        // Data errors stop the chain before the encoder runs, so such a report has no matrix.
        if (!string.IsNullOrWhiteSpace(validationError)) return Invalid(validationError);

        var encoding = encoder.Encode(request);
        if (!encoding.IsSuccess || encoding.Matrix is null)
            return Invalid(encoding.ErrorMessage ?? "The barcode data is invalid.");

        // BarcodeCatalog.Get is reached only after Validate has found the symbology in the
        // catalog.
        var capabilities = BarcodeCatalog.Get(barcodeObject.Symbology);
        double availableHeightMm = GetAvailableBarcodeHeightMillimeters(barcodeObject, intrinsicHeightMm);
        // Zero here means the text and gap used up the whole object height; see
        // GetAvailableBarcodeHeightMillimeters.
        if (availableHeightMm <= 0)
            return Invalid("The object is too small for the barcode and readable text.", encoding.Matrix);

        var sizing = BarcodePrintSizingCalculator.Calculate(
            barcodeObject, encoding.Matrix, capabilities, targetDpi, availableWidthMm, availableHeightMm);
        if (!sizing.IsValid)
        {
            return new BarcodeQualityReport(
                false,
                BarcodePrintQualityLevel.Invalid,
                "Invalid barcode",
                new[]
                {
                    sizing.ErrorMessage ?? "The barcode does not fit inside the object.",
                    $"Printer {sizing.TargetDpi} DPI; object {sizing.AvailableWidthMm:0.###} × {sizing.AvailableHeightMm:0.###} mm.",
                    $"Next valid width is {sizing.NextValidWidthMm:0.###} mm."
                },
                encoding.Matrix,
                sizing);
        }

        var quality = sizing.Quality;
        var notes = new List<string>
        {
            "Data and format are valid for " + capabilities.DisplayName + "."
        };
        notes.Add($"Printer {sizing.TargetDpi} DPI; module {sizing.ModuleDots} dot{(sizing.ModuleDots == 1 ? string.Empty : "s")} ({sizing.ModuleWidthMm:0.###} mm).");
        notes.Add($"Rendered {sizing.RenderedWidthMm:0.###} mm inside object width {sizing.AvailableWidthMm:0.###} mm.");
        notes.Add(sizing.QuietZoneIsRecommended
            ? $"Quiet zone {sizing.QuietZoneModules} modules is valid."
            : $"Quiet zone {sizing.QuietZoneModules} modules is below the recommended {sizing.RecommendedQuietZoneModules}.");

        // Gives the length without a check digit for the four retail types. Because validation
        // passed, the data is either this length or one longer with a verified check digit, and
        // that picks the note.
        int checkLength = barcodeObject.Symbology switch
        {
            BarcodeSymbology.Ean13 => 12,
            BarcodeSymbology.Ean8 => 7,
            BarcodeSymbology.UpcA => 11,
            BarcodeSymbology.UpcE => 7,
            _ => -1
        };
        if (checkLength > 0)
            notes.Add(resolved.Length == checkLength ? "Check digit will be generated automatically." : "Check digit is valid.");

        if (!sizing.QuietZoneIsRecommended) quality = LowerToWarning(quality);
        // This note does not lower the quality level.
        if (sizing.ModuleDots == 1) notes.Add("One printer dot per module is fragile; enlarge the barcode when possible.");

        if (barcodeObject.Symbology == BarcodeSymbology.QrCode && barcodeObject.ShowQrLogo)
        {
            // An invalid logo returns at once, discarding the notes gathered so far.
            if (!barcodeObject.HasQrLogoData || !IsSupportedQrLogoData(barcodeObject.QrLogoDataBase64))
                return Invalid("QR center logo is enabled but the embedded PNG/JPEG image is invalid.", encoding.Matrix, sizing);
            // Values up to 20.0001 pass, so exactly 20 percent is accepted.
            if (barcodeObject.QrLogoSizePercent > 20.0001)
                return Invalid("QR center logo cannot be larger than 20%.", encoding.Matrix, sizing);
            if (barcodeObject.ErrorCorrectionLevel != BarcodeErrorCorrectionLevel.High)
            {
                quality = LowerToWarning(quality);
                notes.Add("QR logo is safest with High (H) error correction.");
            }
            else notes.Add($"Center logo {barcodeObject.QrLogoSizePercent:0.#}% with High (H) error correction.");
            if (!barcodeObject.QrLogoBackgroundEnabled)
            {
                quality = LowerToWarning(quality);
                notes.Add("A white logo background plate is recommended for reliable scanning.");
            }
        }

        // IsValid stays true even for Warning; only the early returns report false.
        string status = quality switch
        {
            BarcodePrintQualityLevel.Good => "Good — ready for print testing",
            BarcodePrintQualityLevel.Acceptable => "Acceptable — printer-safe",
            BarcodePrintQualityLevel.Warning => "Warning — review before printing",
            _ => "Invalid barcode"
        };
        return new BarcodeQualityReport(true, quality, status, notes, encoding.Matrix, sizing);
    }

    /// <summary>Reserves space for optional human-readable text without ignoring an undersized object.</summary>
    public static double GetAvailableBarcodeHeightMillimeters(BarcodeObject barcodeObject, double intrinsicHeightMm)
    {
        // Without text, or with text enabled but empty, the whole height is used, clamped at zero.
        if (!barcodeObject.ShowHumanReadableText || string.IsNullOrEmpty(barcodeObject.GetHumanReadableText()))
            return Math.Max(0, intrinsicHeightMm);

        // The text footprint is kept below this fraction of the barcode height.
        double reservedText = Math.Min(
            intrinsicHeightMm * 0.42,
            Math.Max(0.1, barcodeObject.HumanReadableFontSize * MillimetersPerInch / PointsPerInch * 1.35));
        // A negative gap counts as zero. With a 1 mm gap the 20 mm example leaves 15.19 mm, and a
        // result below zero is clamped so the caller reports the object as too small.
        return Math.Max(0, intrinsicHeightMm - reservedText - Math.Max(0, barcodeObject.HumanReadableGapMm));
    }

    private static bool IsSupportedQrLogoData(string dataBase64)
    {
        try
        {
            var bytes = Convert.FromBase64String(dataBase64);
            // Only the leading signature bytes of each accepted format are compared; the rest of
            // the image is not decoded.
            bool png = bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                       && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;
            bool jpeg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
            return png || jpeg;
        }
        catch (FormatException)
        {
            // Malformed base64 counts as unsupported instead of propagating.
            return false;
        }
    }

    /// <summary>
    /// Caps Good or Acceptable at Warning and leaves Invalid untouched; repeated calls have no
    /// further effect.
    /// </summary>
    private static BarcodePrintQualityLevel LowerToWarning(BarcodePrintQualityLevel quality)
        => quality != BarcodePrintQualityLevel.Invalid ? BarcodePrintQualityLevel.Warning : quality;

    /// <summary>
    /// Matrix and sizing are optional, so failures before encoding or sizing can still build a
    /// report.
    /// </summary>
    private static BarcodeQualityReport Invalid(
        string message,
        BarcodeMatrix? matrix = null,
        BarcodePrintSizingResult? sizing = null)
        => new(false, BarcodePrintQualityLevel.Invalid, "Invalid barcode", new[] { message }, matrix, sizing);
}
