/*
 * Checks how BarcodeQualityValidator turns a Code 128 barcode and an available area into whole
 * printer dots at 203 dpi. One test fits the barcode to a given width, one rounds a fixed module
 * width, and one gives too little room. TotalWidthModules encodes the barcode the same way as the
 * validator is given, so the widths passed in can be written as modules times dots times DotMm.
 */
using TalviRen.Barcode;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Barcode;

public sealed class BarcodePrintQualityTests
{
    private const int Dpi = 203;
    /// <summary>
    /// One dot at 203 dpi is 25.4 / 203, about 0.1251 mm.
    /// </summary>
    private const double DotMm = 25.4 / Dpi;

    [Fact]
    public void Validate_Code128FittedToWidth_UsesWholePrinterDots()
    {
        var barcode = CreateCode128();
        int totalModules = TotalWidthModules(barcode);

        // Room for two dots per module, but not three.
        var report = BarcodeQualityValidator.Validate(barcode, new ZxingBarcodeEncoder(), Dpi, totalModules * DotMm * 2.5, 15);

        // Two whole dots per module rate Acceptable. The rendered width shrinks to modules × 2 ×
        // DotMm, leaving half a dot per module of the given width unused.
        Assert.True(report.IsValid);
        Assert.Equal(BarcodePrintQualityLevel.Acceptable, report.Quality);
        Assert.Equal(2, report.Sizing!.ModuleDots);
        Assert.Equal(2 * DotMm, report.Sizing.ModuleWidthMm, 6);
        Assert.Equal(totalModules * 2 * DotMm, report.Sizing.RenderedWidthMm, 6);
    }

    [Fact]
    public void Validate_Code128FixedModuleWidth_RoundsToPrinterDots()
    {
        var barcode = CreateCode128();
        barcode.SizingMode = BarcodeSizingMode.FixedModule;
        barcode.ModuleWidthMm = 0.33;

        // 0.33 mm is about 2.64 dots, which rounds to 3 dots (about 0.375 mm); with 60 mm of room
        // this rates Good.
        var report = BarcodeQualityValidator.Validate(barcode, new ZxingBarcodeEncoder(), Dpi, 60, 15);

        Assert.True(report.IsValid);
        Assert.Equal(3, report.Sizing!.ModuleDots);
        Assert.Equal(3 * DotMm, report.Sizing.ModuleWidthMm, 6);
        Assert.Equal(BarcodePrintQualityLevel.Good, report.Quality);
    }

    [Fact]
    public void Validate_Code128NarrowerThanOneDotPerModule_IsReportedTooSmall()
    {
        var barcode = CreateCode128();
        int totalModules = TotalWidthModules(barcode);

        // Only 0.9 of a dot per module is available, so no whole-dot module width fits.
        var report = BarcodeQualityValidator.Validate(barcode, new ZxingBarcodeEncoder(), Dpi, totalModules * DotMm * 0.9, 15);

        Assert.False(report.IsValid);
        Assert.Equal(BarcodePrintQualityLevel.Invalid, report.Quality);
        Assert.Equal(0, report.Sizing!.ModuleDots);
        // NextValidWidthMm is the width that allows one dot per module: modules × DotMm.
        Assert.Equal(totalModules * DotMm, report.Sizing.NextValidWidthMm, 6);
    }

    private static BarcodeObject CreateCode128() => new()
    {
        Symbology = BarcodeSymbology.Code128,
        Data = "ABC123",
        ShowHumanReadableText = false
    };

    /// <summary>
    /// Totals the modules from the encoded matrix together with the symbology's catalog entry, the
    /// same count the tests multiply by dot sizes.
    /// </summary>
    private static int TotalWidthModules(BarcodeObject barcode)
    {
        var matrix = new ZxingBarcodeEncoder().Encode(BarcodeEncodingRequest.FromObject(barcode)).Matrix!;
        return BarcodePrintSizingCalculator.GetTotalWidthModules(barcode, matrix, BarcodeCatalog.Get(barcode.Symbology));
    }
}
