/*
 * Round-trips barcodes through ZxingBarcodeEncoder and ZXing's own reader. Each test builds a
 * BarcodeObject, encodes it via BarcodeEncodingRequest.FromObject, rasterises the resulting
 * BarcodeMatrix with Decode and compares the decoded text. For GS1 data it also compares the
 * reported symbology identifier.
 */
using TalviRen.Barcode;
using TalviRen.Core.Models;
using Xunit;
using ZXing;
using ZXing.Common;

namespace TalviRen.Tests.Barcode;

public sealed class ZxingBarcodeEncoderTests
{
    private const char GroupSeparator = '\u001d';

    /// <summary>
    /// The QR case includes a non-ASCII letter, so the round trip also covers character encoding
    /// beyond ASCII.
    /// </summary>
    [Theory]
    [InlineData(BarcodeSymbology.Ean13, BarcodeFormat.EAN_13, "5901234123457")]
    [InlineData(BarcodeSymbology.Code128, BarcodeFormat.CODE_128, "ABC-123")]
    [InlineData(BarcodeSymbology.QrCode, BarcodeFormat.QR_CODE, "Hello ä 123")]
    [InlineData(BarcodeSymbology.DataMatrix, BarcodeFormat.DATA_MATRIX, "Hello World")]
    public void Encode_DecodesBackToTheSameText(BarcodeSymbology symbology, BarcodeFormat format, string data)
    {
        var barcode = new BarcodeObject { Symbology = symbology, Data = data };

        var result = new ZxingBarcodeEncoder().Encode(BarcodeEncodingRequest.FromObject(barcode));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Result? decoded = Decode(result.Matrix!, format);
        Assert.NotNull(decoded);
        Assert.Equal(data, decoded.Text);
    }

    /// <summary>
    /// As the inline data records, the decoded Code 128 text begins with "]C1" while the Data
    /// Matrix text begins with a group separator. Both report their identifier in the result
    /// metadata.
    /// </summary>
    [Theory]
    [InlineData(BarcodeSymbology.Code128, BarcodeFormat.CODE_128, "]C1", "]C1")]
    [InlineData(BarcodeSymbology.DataMatrix, BarcodeFormat.DATA_MATRIX, "]d2", "\u001d")]
    public void Encode_Gs1_DecodesAsGs1WithSeparators(
        BarcodeSymbology symbology,
        BarcodeFormat format,
        string symbologyIdentifier,
        string leadingFnc1)
    {
        // The lowercase abc123 checks that GS1 data keeps its case. In the expected text the
        // fixed-length AI 01 runs straight into AI 10, and only AI 10 is closed by a group
        // separator because AI 21 follows.
        var barcode = new BarcodeObject
        {
            Symbology = symbology,
            IsGs1 = true,
            Data = "(01)09506000134352(10)abc123(21)XYZ"
        };

        var result = new ZxingBarcodeEncoder().Encode(BarcodeEncodingRequest.FromObject(barcode));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Result? decoded = Decode(result.Matrix!, format);
        Assert.NotNull(decoded);
        Assert.Equal(symbologyIdentifier, decoded.ResultMetadata[ResultMetadataType.SYMBOLOGY_IDENTIFIER]);
        Assert.Equal(leadingFnc1 + "010950600013435210abc123" + GroupSeparator + "21XYZ", decoded.Text);
    }

    /// <summary>
    /// Draws the matrix four pixels per module inside a white margin (1D rows repeated to give the
    /// bars height) and reads it with ZXing's reader.
    /// </summary>
    private static Result? Decode(BarcodeMatrix matrix, BarcodeFormat format)
    {
        const int scale = 4;
        const int margin = 10;
        // A one-row matrix is a 1D symbol, so its single row is drawn 30 times and IsDark is
        // always read at row 0. For example, 100 modules give (100+20)*4 = 480 pixels across and
        // (30+20)*4 = 200 down.
        int rows = matrix.Height == 1 ? 30 : matrix.Height;
        int width = (matrix.Width + 2 * margin) * scale;
        int height = (rows + 2 * margin) * scale;
        var pixels = new byte[width * height];
        // Gray8 takes one byte per pixel. Filling with 255 makes the whole image white, margin
        // included, before dark modules are painted 0.
        Array.Fill(pixels, (byte)255);
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < matrix.Width; x++)
            {
                if (!matrix.IsDark(x, matrix.Height == 1 ? 0 : y))
                {
                    continue;
                }

                for (int dy = 0; dy < scale; dy++)
                {
                    // Each dark module becomes a scale-by-scale block: scale image rows, each
                    // filled with scale pixels starting at the module's column shifted by the
                    // margin.
                    int row = ((y + margin) * scale + dy) * width;
                    Array.Fill(pixels, (byte)0, row + (x + margin) * scale, scale);
                }
            }
        }

        var reader = new BarcodeReaderGeneric
        {
            Options = new DecodingOptions
            {
                PossibleFormats = new[] { format },
                TryHarder = true,
                AssumeGS1 = true
            }
        };
        return reader.Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
    }
}
