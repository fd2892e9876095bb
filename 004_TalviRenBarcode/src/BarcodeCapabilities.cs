/*
 * Holds a fixed, ordered table of the fifteen supported barcode symbologies. Each entry pairs a
 * symbology with its display name, category, feature flags, quiet zone in modules, sample data and
 * default size in millimetres. The list is built once as a static field, and a dictionary keyed by
 * symbology is derived from it when the class is first used. Items therefore keeps list order,
 * while Get and TryGet answer by key. Get never fails: a symbology with no entry is served the
 * Code 128 entry, and IsTwoDimensional and GetDisplayName inherit that fallback, so TryGet is the
 * only call that reports a missing entry.
 */
using System.Collections.Generic;

namespace TalviRen.Barcode;

using TalviRen.Core.Models;

/// <summary>
/// Describes the capabilities, constraints and defaults for a supported barcode symbology.
/// </summary>
public sealed record BarcodeCapabilities(
    BarcodeSymbology Symbology,
    string DisplayName,
    string Category,
    bool IsTwoDimensional,
    bool RequiresSquareModules,
    bool SupportsGs1,
    bool SupportsErrorCorrection,
    bool SupportsCharacterSet,
    bool SupportsExtendedGuardBars,
    bool DefaultShowHumanReadableText,
    int AutomaticQuietZoneModules,
    string DefaultData,
    double DefaultWidthMm,
    double DefaultHeightMm);

/// <summary>
/// Provides the supported barcode catalog for TalviRen.
/// </summary>
public static class BarcodeCatalog
{
    /// <summary>
    /// The order here is the order Items hands out, so moving an entry changes how the catalog is
    /// listed. The flags are read elsewhere, for example by BarcodeEncodingRequest, where a false
    /// SupportsCharacterSet, SupportsErrorCorrection or SupportsGs1 makes the request drop the
    /// label's own setting. Among the 2D entries, only QR Code and Data Matrix allow GS1, Data
    /// Matrix is the one without error-correction support, and PDF417 is the only one that does not
    /// require square modules.
    /// </summary>
    private static readonly IReadOnlyList<BarcodeCapabilities> ItemsInternal =
    [
        new(
            BarcodeSymbology.Code128,
            "Code 128",
            "Industrial / Logistics",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: true,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "1234567890",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.Code39,
            "Code 39",
            "Industrial / Logistics",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "TALVIREN",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.Code93,
            "Code 93",
            "Industrial / Logistics",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "TALVIREN",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.Ean13,
            "EAN-13",
            "Retail",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: true,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "123456789012",
            DefaultWidthMm: 38,
            DefaultHeightMm: 18),

        new(
            BarcodeSymbology.Ean8,
            "EAN-8",
            "Retail",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: true,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 7,
            DefaultData: "1234567",
            DefaultWidthMm: 28,
            DefaultHeightMm: 18),

        new(
            BarcodeSymbology.UpcA,
            "UPC-A",
            "Retail",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: true,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 9,
            DefaultData: "12345678901",
            DefaultWidthMm: 38,
            DefaultHeightMm: 18),

        new(
            BarcodeSymbology.UpcE,
            "UPC-E",
            "Retail",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: true,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 9,
            DefaultData: "0123456",
            DefaultWidthMm: 30,
            DefaultHeightMm: 18),

        new(
            BarcodeSymbology.Itf,
            "ITF",
            "Industrial / Logistics",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "1234567890",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.Codabar,
            "Codabar",
            "Legacy / Special",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "A123456A",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.Msi,
            "MSI",
            "Legacy / Special",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "1234567890",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.Plessey,
            "Plessey",
            "Legacy / Special",
            IsTwoDimensional: false,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: false,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: true,
            AutomaticQuietZoneModules: 10,
            DefaultData: "1A2B3C",
            DefaultWidthMm: 40,
            DefaultHeightMm: 15),

        new(
            BarcodeSymbology.QrCode,
            "QR Code",
            "2D",
            IsTwoDimensional: true,
            RequiresSquareModules: true,
            SupportsGs1: true,
            SupportsErrorCorrection: true,
            SupportsCharacterSet: true,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: false,
            AutomaticQuietZoneModules: 4,
            DefaultData: "TalviRen",
            DefaultWidthMm: 25,
            DefaultHeightMm: 25),

        new(
            BarcodeSymbology.DataMatrix,
            "Data Matrix",
            "2D",
            IsTwoDimensional: true,
            RequiresSquareModules: true,
            SupportsGs1: true,
            SupportsErrorCorrection: false,
            SupportsCharacterSet: true,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: false,
            AutomaticQuietZoneModules: 1,
            DefaultData: "TalviRen",
            DefaultWidthMm: 25,
            DefaultHeightMm: 25),

        new(
            BarcodeSymbology.Pdf417,
            "PDF417",
            "2D",
            IsTwoDimensional: true,
            RequiresSquareModules: false,
            SupportsGs1: false,
            SupportsErrorCorrection: true,
            SupportsCharacterSet: true,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: false,
            AutomaticQuietZoneModules: 2,
            DefaultData: "TalviRen",
            DefaultWidthMm: 40,
            DefaultHeightMm: 18),

        new(
            BarcodeSymbology.Aztec,
            "Aztec",
            "2D",
            IsTwoDimensional: true,
            RequiresSquareModules: true,
            SupportsGs1: false,
            SupportsErrorCorrection: true,
            SupportsCharacterSet: true,
            SupportsExtendedGuardBars: false,
            DefaultShowHumanReadableText: false,
            AutomaticQuietZoneModules: 1,
            DefaultData: "TalviRen",
            DefaultWidthMm: 25,
            DefaultHeightMm: 25)
    ];

    /// <summary>
    /// This must stay declared after ItemsInternal, because static field initializers run in
    /// textual order and CreateDictionary has to read the finished list. If this field moved above
    /// it, ItemsInternal would still be null during the loop, the type initializer would throw, and
    /// every member of the class would become unusable.
    /// </summary>
    private static readonly IReadOnlyDictionary<BarcodeSymbology, BarcodeCapabilities> BySymbology =
        CreateDictionary();

    /// <summary>
    /// Gets all supported barcode capabilities in display order.
    /// </summary>
    public static IReadOnlyList<BarcodeCapabilities> Items => ItemsInternal;

    /// <summary>
    /// Gets the capabilities for a specific barcode symbology.
    /// </summary>
    /// <param name="symbology">The barcode symbology.</param>
    /// <returns>The matching barcode capabilities.</returns>
    public static BarcodeCapabilities Get(BarcodeSymbology symbology)
    {
        // A symbology with no entry falls back to Code 128 rather than throwing, so callers always
        // get a non-null result. The indexer in the fallback branch relies on Code 128 staying in
        // the list and would throw KeyNotFoundException if it were removed. For example,
        // Get(BarcodeSymbology.QrCode) returns the QR Code entry, with a 4-module quiet zone and a
        // 25 by 25 mm default size. Callers that must tell a real match from the fallback should
        // use TryGet.
        return BySymbology.TryGetValue(symbology, out var capabilities)
            ? capabilities
            : BySymbology[BarcodeSymbology.Code128];
    }

    /// <summary>
    /// Gets the capabilities for a specific barcode symbology if available.
    /// </summary>
    /// <param name="symbology">The barcode symbology.</param>
    /// <param name="capabilities">The matching barcode capabilities when found.</param>
    /// <returns><see langword="true"/> when the symbology is supported; otherwise <see langword="false"/>.</returns>
    public static bool TryGet(BarcodeSymbology symbology, out BarcodeCapabilities? capabilities)
    {
        // Unlike Get, this has no fallback: on a miss it returns false and capabilities is null.
        return BySymbology.TryGetValue(symbology, out capabilities);
    }

    /// <summary>
    /// Returns whether the specified symbology is two-dimensional.
    /// </summary>
    /// <param name="symbology">The barcode symbology.</param>
    /// <returns><see langword="true"/> for two-dimensional symbologies; otherwise <see langword="false"/>.</returns>
    public static bool IsTwoDimensional(BarcodeSymbology symbology) =>
        Get(symbology).IsTwoDimensional;

    /// <summary>
    /// Gets the user-facing name for a barcode symbology.
    /// </summary>
    /// <param name="symbology">The barcode symbology.</param>
    /// <returns>The display name.</returns>
    public static string GetDisplayName(BarcodeSymbology symbology) =>
        Get(symbology).DisplayName;

    /// <summary>
    /// Runs once, from the type initializer, and the result is exposed only through the read-only
    /// dictionary interface, so lookups see the same table for the life of the process.
    /// </summary>
    private static IReadOnlyDictionary<BarcodeSymbology, BarcodeCapabilities> CreateDictionary()
    {
        // A plain Dictionary with default equality is enough because the enum key compares by
        // value. It is filled here and never written again after this method returns.
        var dictionary = new Dictionary<BarcodeSymbology, BarcodeCapabilities>();

        foreach (var item in ItemsInternal)
        {
            // Assigning through the indexer instead of Add means a duplicate symbology in the list
            // would not throw. The later entry would win for Get and TryGet, while Items would
            // still show both.
            dictionary[item.Symbology] = item;
        }

        return dictionary;
    }
}
