/*
 * Holds what the barcode sizing view shows: status, quality and which neighbouring sizes can be
 * chosen.
 */
using TalviRen.Barcode;

namespace TalviRen.App.ViewModels;

public readonly record struct BarcodePrinterSizingViewState(
    string StatusText,
    BarcodePrintQualityLevel Quality,
    bool CanUsePreviousSize,
    bool CanUseNextSize);
