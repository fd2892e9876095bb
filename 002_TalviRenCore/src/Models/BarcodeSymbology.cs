/*
 * Barcode symbologies: linear codes come first, then two-dimensional ones from QrCode onward.
 */
namespace TalviRen.Core.Models;

public enum BarcodeSymbology
{
    Code128,
    Code39,
    Code93,
    Ean13,
    Ean8,
    UpcA,
    UpcE,
    Itf,
    Codabar,
    Msi,
    Plessey,
    QrCode,
    DataMatrix,
    Pdf417,
    Aztec
}
