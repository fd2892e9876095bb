/*
 * Human-readable barcode text shows either the encoded data or custom text.
 */
namespace TalviRen.Core.Models;

public enum BarcodeHumanReadableContentMode
{
    EncodedData,
    CustomText
}
