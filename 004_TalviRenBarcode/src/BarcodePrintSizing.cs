/*
 * Works out how many whole printer dots each barcode module gets, so bars and squares land on the
 * printer's dot grid. Calculate adds the quiet zone to the matrix size, finds the largest dot
 * count that fits the space, and picks the count the object's sizing mode asks for. It then checks
 * fit, rates quality and reports the widths one dot smaller and larger. Failures still carry the
 * same geometry through Invalid, so callers can show sizes and a next step.
 */
using TalviRen.Core.Models;

namespace TalviRen.Barcode;

public sealed record BarcodePrintSizingResult(
    bool IsValid,
    string? ErrorMessage,
    BarcodePrintQualityLevel Quality,
    int TargetDpi,
    double DotSizeMm,
    int TotalWidthModules,
    int TotalHeightModules,
    int QuietZoneModules,
    int RecommendedQuietZoneModules,
    bool QuietZoneIsRecommended,
    int ModuleDots,
    double ModuleWidthMm,
    double AvailableWidthMm,
    double AvailableHeightMm,
    double RenderedWidthMm,
    double RenderedHeightMm,
    double? PreviousValidWidthMm,
    double NextValidWidthMm)
{
    /// <summary>
    /// Always reports Invalid. A moduleDots of 0 (the default) means no usable size. Negative
    /// values are clamped to 0 for the widths but still feed the previous/next suggestions.
    /// </summary>
    public static BarcodePrintSizingResult Invalid(
        string errorMessage,
        int targetDpi,
        double dotSizeMm,
        int totalWidthModules,
        int totalHeightModules,
        int quietZoneModules,
        int recommendedQuietZoneModules,
        double availableWidthMm,
        double availableHeightMm,
        int moduleDots = 0)
    {
        // The next suggestion is at least one dot per module. So a failure with moduleDots 0
        // suggests the width printed at 1 dot.
        var nextModuleDots = Math.Max(1, moduleDots + 1);
        return new BarcodePrintSizingResult(
            IsValid: false,
            ErrorMessage: errorMessage,
            Quality: BarcodePrintQualityLevel.Invalid,
            TargetDpi: targetDpi,
            DotSizeMm: dotSizeMm,
            TotalWidthModules: totalWidthModules,
            TotalHeightModules: totalHeightModules,
            QuietZoneModules: quietZoneModules,
            RecommendedQuietZoneModules: recommendedQuietZoneModules,
            QuietZoneIsRecommended: quietZoneModules >= recommendedQuietZoneModules,
            ModuleDots: Math.Max(0, moduleDots),
            ModuleWidthMm: Math.Max(0, moduleDots) * dotSizeMm,
            AvailableWidthMm: availableWidthMm,
            AvailableHeightMm: availableHeightMm,
            RenderedWidthMm: Math.Max(0, moduleDots) * dotSizeMm * totalWidthModules,
            RenderedHeightMm: Math.Max(0, moduleDots) * dotSizeMm * totalHeightModules,
            PreviousValidWidthMm: moduleDots <= 1 ? null : (moduleDots - 1) * dotSizeMm * totalWidthModules,
            NextValidWidthMm: nextModuleDots * dotSizeMm * totalWidthModules);
    }
}

public static class BarcodePrintSizingCalculator
{
    /// <summary>
    /// Used whenever a caller passes a DPI of zero or less.
    /// </summary>
    public const int DefaultPrinterDpi = 203;

    public static BarcodePrintSizingResult Calculate(
        BarcodeObject barcodeObject,
        BarcodeMatrix matrix,
        BarcodeCapabilities capabilities,
        int targetDpi,
        double availableWidthMm,
        double availableHeightMm)
    {
        ArgumentNullException.ThrowIfNull(barcodeObject);
        ArgumentNullException.ThrowIfNull(matrix);
        ArgumentNullException.ThrowIfNull(capabilities);

        var resolvedDpi = targetDpi > 0 ? targetDpi : DefaultPrinterDpi;
        // 25.4 mm per inch; at 203 dpi one dot is about 0.1251 mm.
        var dotSizeMm = 25.4 / resolvedDpi;
        var quietZoneModules = GetQuietZoneModules(barcodeObject, capabilities);
        var recommendedQuietZoneModules = capabilities.AutomaticQuietZoneModules;
        var quietZoneIsRecommended = quietZoneModules >= recommendedQuietZoneModules;
        // One-dimensional codes get quiet zone only on the left and right, so their height is the
        // matrix height alone.
        var totalHeightModules = capabilities.IsTwoDimensional
            ? matrix.Height + (quietZoneModules * 2)
            : matrix.Height;
        var totalWidthModules = matrix.Width + (quietZoneModules * 2);
        var width = Math.Max(0, availableWidthMm);
        var height = Math.Max(0, availableHeightMm);

        // Example: 95 modules plus 2×10 quiet zone is 115 modules. At 203 dpi that is 14.389 mm
        // per dot-per-module, so 50 mm gives floor(3.47) = 3. The tiny epsilon keeps an exact fit
        // from flooring one short through rounding error.
        var maximumByWidth = totalWidthModules <= 0
            ? 0
            : (int)Math.Floor((width / (totalWidthModules * dotSizeMm)) + 0.000001);

        // Height never limits a one-dimensional code, so int.MaxValue lets the width bound win in
        // Math.Min.
        var maximumByHeight = !capabilities.IsTwoDimensional || totalHeightModules <= 0
            ? int.MaxValue
            : (int)Math.Floor((height / (totalHeightModules * dotSizeMm)) + 0.000001);

        var maximumModuleDots = Math.Min(maximumByWidth, maximumByHeight);

        // FixedModule rounds the requested millimetres to the nearest dot count, e.g. 0.33 /
        // 0.1251 = 2.64 becomes 3. Both explicit modes give at least 1. Any other mode takes the
        // largest fitting count, which is 0 when even one dot per module is too wide.
        var resolvedModuleDots = barcodeObject.SizingMode switch
        {
            BarcodeSizingMode.FixedModule => Math.Max(1, (int)Math.Round(barcodeObject.ModuleWidthMm / dotSizeMm, MidpointRounding.AwayFromZero)),
            BarcodeSizingMode.FixedPrinterDots => Math.Max(1, barcodeObject.PrinterModuleDots),
            _ => maximumModuleDots
        };

        // Only the fit-to-space branch can reach this, because the other modes clamp to at least
        // 1.
        if (resolvedModuleDots < 1)
        {
            return BarcodePrintSizingResult.Invalid(
                "The barcode is too narrow for one printer dot per module.",
                resolvedDpi,
                dotSizeMm,
                totalWidthModules,
                totalHeightModules,
                quietZoneModules,
                recommendedQuietZoneModules,
                width,
                height);
        }

        var moduleWidthMm = resolvedModuleDots * dotSizeMm;
        var renderedWidthMm = totalWidthModules * moduleWidthMm;
        // A one-dimensional code is stretched to the full available height.
        var renderedHeightMm = capabilities.IsTwoDimensional ? totalHeightModules * moduleWidthMm : height;

        // Explicit dot counts are not limited by the space, so they can overflow. The 0.0001 mm
        // tolerance absorbs floating error.
        if (renderedWidthMm > width + 0.0001 ||
            (capabilities.IsTwoDimensional && renderedHeightMm > height + 0.0001))
        {
            return BarcodePrintSizingResult.Invalid(
                "The selected printer-dot module size does not fit inside the object.",
                resolvedDpi,
                dotSizeMm,
                totalWidthModules,
                totalHeightModules,
                quietZoneModules,
                recommendedQuietZoneModules,
                width,
                height,
                resolvedModuleDots);
        }

        // A quiet zone below the recommended width or a single dot per module rates Warning. Two
        // dots rate Acceptable, and three or more rate Good.
        var quality = !quietZoneIsRecommended || resolvedModuleDots == 1
            ? BarcodePrintQualityLevel.Warning
            : resolvedModuleDots == 2
                ? BarcodePrintQualityLevel.Acceptable
                : BarcodePrintQualityLevel.Good;

        // Both neighbours are widths only and are not checked against the available space. There
        // is no smaller step below one dot.
        var previousValidWidthMm = resolvedModuleDots <= 1
            ? (double?)null
            : GetRequiredWidthMm(totalWidthModules, resolvedDpi, resolvedModuleDots - 1);

        var nextValidWidthMm = GetRequiredWidthMm(totalWidthModules, resolvedDpi, resolvedModuleDots + 1);

        return new BarcodePrintSizingResult(
            IsValid: true,
            ErrorMessage: null,
            Quality: quality,
            TargetDpi: resolvedDpi,
            DotSizeMm: dotSizeMm,
            TotalWidthModules: totalWidthModules,
            TotalHeightModules: totalHeightModules,
            QuietZoneModules: quietZoneModules,
            RecommendedQuietZoneModules: recommendedQuietZoneModules,
            QuietZoneIsRecommended: quietZoneIsRecommended,
            ModuleDots: resolvedModuleDots,
            ModuleWidthMm: moduleWidthMm,
            AvailableWidthMm: width,
            AvailableHeightMm: height,
            RenderedWidthMm: renderedWidthMm,
            RenderedHeightMm: renderedHeightMm,
            PreviousValidWidthMm: previousValidWidthMm,
            NextValidWidthMm: nextValidWidthMm);
    }

    /// <summary>
    /// Custom counts below zero become 0; otherwise the symbology's automatic count applies.
    /// </summary>
    public static int GetQuietZoneModules(BarcodeObject barcodeObject, BarcodeCapabilities capabilities)
    {
        return barcodeObject.QuietZoneMode == BarcodeQuietZoneMode.Custom
            ? Math.Max(0, barcodeObject.QuietZoneModules)
            : capabilities.AutomaticQuietZoneModules;
    }

    public static int GetTotalWidthModules(BarcodeObject barcodeObject, BarcodeMatrix matrix, BarcodeCapabilities capabilities)
    {
        var quietZoneModules = GetQuietZoneModules(barcodeObject, capabilities);
        return matrix.Width + (quietZoneModules * 2);
    }

    /// <summary>
    /// Matches Calculate: quiet zone is added top and bottom only for two-dimensional codes.
    /// </summary>
    public static int GetTotalHeightModules(BarcodeObject barcodeObject, BarcodeMatrix matrix, BarcodeCapabilities capabilities)
    {
        var quietZoneModules = capabilities.IsTwoDimensional
            ? GetQuietZoneModules(barcodeObject, capabilities)
            : 0;

        return matrix.Height + (quietZoneModules * 2);
    }

    /// <summary>
    /// Negative module totals give 0 and dot counts below 1 are treated as 1. The result is modules
    /// × dots × 25.4 / dpi, the same as Calculate's rendered width.
    /// </summary>
    public static double GetRequiredWidthMm(int totalWidthModules, int targetDpi, int moduleDots)
    {
        var resolvedDpi = targetDpi > 0 ? targetDpi : DefaultPrinterDpi;
        return Math.Max(0, totalWidthModules) * Math.Max(1, moduleDots) * 25.4 / resolvedDpi;
    }

    public static double GetRequiredHeightMm(int totalHeightModules, int targetDpi, int moduleDots)
    {
        var resolvedDpi = targetDpi > 0 ? targetDpi : DefaultPrinterDpi;
        return Math.Max(0, totalHeightModules) * Math.Max(1, moduleDots) * 25.4 / resolvedDpi;
    }
}
