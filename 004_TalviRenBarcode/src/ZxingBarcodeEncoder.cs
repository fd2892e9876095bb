/*
 * Turns a BarcodeEncodingRequest into a BarcodeMatrix of module cells using ZXing.Net. GS1
 * requests are first checked and normalised by Gs1BarcodeExecution.Prepare, then rewritten by
 * ZxingGs1PayloadAdapter into the form ZXing expects for the symbology. The resulting text then
 * goes through BarcodeDataValidator like any other data. Encoding hints come from the symbology's
 * BarcodeCatalog capabilities, and ZXing's BitMatrix is copied into a flat row-major array.
 * Invalid data and encoder exceptions both come back as failure results.
 */
using TalviRen.Core.Models;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace TalviRen.Barcode;

public sealed class ZxingBarcodeEncoder : IBarcodeEncoder
{
    public BarcodeEncodingResult Encode(BarcodeEncodingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Null data is treated as empty, so validation rather than a null reference decides the
        // outcome.
        var data = request.Data ?? string.Empty;
        if (request.IsGs1)
        {
            var gs1Result = Gs1BarcodeExecution.Prepare(request with { Data = data });
            if (!gs1Result.IsSuccess || gs1Result.Plan is null)
            {
                return BarcodeEncodingResult.Failure(gs1Result.ErrorMessage ?? "GS1 data is invalid.");
            }

            // From here on the payload is the rewritten text, so BarcodeDataValidator below checks
            // the data in the form that will actually be encoded.
            data = ZxingGs1PayloadAdapter.PrepareData(request.Symbology, gs1Result.Plan.CanonicalData);
        }

        var validationError = BarcodeDataValidator.Validate(request with { Data = data });
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BarcodeEncodingResult.Failure(validationError);
        }

        try
        {
            var format = MapFormat(request.Symbology);
            var capabilities = BarcodeCatalog.Get(request.Symbology);
            // A margin of 0 leaves the quiet zone out of the matrix.
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = 0
            };
            if (capabilities.SupportsCharacterSet && !request.IsGs1)
            {
                // A blank character set falls back to UTF-8. GS1 data gets no character-set hint:
                // the ECI it adds would stop readers from seeing the symbol as GS1.
                hints[EncodeHintType.CHARACTER_SET] = string.IsNullOrWhiteSpace(request.CharacterSet)
                    ? "UTF-8"
                    : request.CharacterSet;
            }

            // Error correction is passed only for QR, even if other symbologies report support for
            // it.
            if (capabilities.SupportsErrorCorrection &&
                request.Symbology == BarcodeSymbology.QrCode)
            {
                hints[EncodeHintType.ERROR_CORRECTION] = MapErrorCorrectionLevel(request.ErrorCorrectionLevel);
            }

            if (request.IsGs1 && capabilities.SupportsGs1)
            {
                hints[EncodeHintType.GS1_FORMAT] = true;
                if (ZxingGs1PayloadAdapter.RequiresDataMatrixCompactEncoding(request.Symbology))
                {
                    // ZXing writes the leading FNC1 of a GS1 Data Matrix only in compact mode.
                    hints[EncodeHintType.DATA_MATRIX_COMPACT] = true;
                }
            }

            var writer = new MultiFormatWriter();
            // Requesting 1×1 with no margin makes ZXing use the symbol's natural size, so each
            // cell is one module and linear symbols come back one row high.
            BitMatrix matrix = writer.encode(data, format, 1, 1, hints);
            var modules = new bool[matrix.Width * matrix.Height];
            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    // The layout is row-major: in a matrix 21 cells wide, the cell at x=3, y=2
                    // lands at index 2×21 + 3 = 45.
                    modules[y * matrix.Width + x] = matrix[x, y];
                }
            }

            return BarcodeEncodingResult.Success(new BarcodeMatrix(matrix.Width, matrix.Height, modules));
        }
        catch (Exception ex)
        {
            // Writer errors and the NotSupportedException from MapFormat become failure results
            // that carry the exception message.
            return BarcodeEncodingResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Symbologies missing from this map throw, and Encode turns that into a failure result.
    /// </summary>
    private static BarcodeFormat MapFormat(BarcodeSymbology symbology)
    {
        return symbology switch
        {
            BarcodeSymbology.Code128 => BarcodeFormat.CODE_128,
            BarcodeSymbology.Code39 => BarcodeFormat.CODE_39,
            BarcodeSymbology.Code93 => BarcodeFormat.CODE_93,
            BarcodeSymbology.Ean13 => BarcodeFormat.EAN_13,
            BarcodeSymbology.Ean8 => BarcodeFormat.EAN_8,
            BarcodeSymbology.UpcA => BarcodeFormat.UPC_A,
            BarcodeSymbology.UpcE => BarcodeFormat.UPC_E,
            BarcodeSymbology.Itf => BarcodeFormat.ITF,
            BarcodeSymbology.Codabar => BarcodeFormat.CODABAR,
            BarcodeSymbology.Msi => BarcodeFormat.MSI,
            BarcodeSymbology.Plessey => BarcodeFormat.PLESSEY,
            BarcodeSymbology.QrCode => BarcodeFormat.QR_CODE,
            BarcodeSymbology.DataMatrix => BarcodeFormat.DATA_MATRIX,
            BarcodeSymbology.Pdf417 => BarcodeFormat.PDF_417,
            BarcodeSymbology.Aztec => BarcodeFormat.AZTEC,
            _ => throw new NotSupportedException($"Barcode type '{symbology}' is not supported.")
        };
    }

    private static ErrorCorrectionLevel MapErrorCorrectionLevel(BarcodeErrorCorrectionLevel level)
    {
        // Any level other than Low, Quartile or High, including Medium, maps to M.
        return level switch
        {
            BarcodeErrorCorrectionLevel.Low => ErrorCorrectionLevel.L,
            BarcodeErrorCorrectionLevel.Quartile => ErrorCorrectionLevel.Q,
            BarcodeErrorCorrectionLevel.High => ErrorCorrectionLevel.H,
            _ => ErrorCorrectionLevel.M
        };
    }
}
