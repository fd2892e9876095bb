/*
 * Barcode sizing: fit to the area, a fixed module size, or fixed printer dots.
 */
namespace TalviRen.Core.Models;

public enum BarcodeSizingMode
{
    AutoFit,
    FixedModule,
    FixedPrinterDots
}
