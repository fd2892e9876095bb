/*
 * Rewrites canonical GS1 data, whose fields are separated by the GS/FNC1 character, into the text
 * ZXing.Net needs for Code 128, QR or DataMatrix, and rejects every other symbology. Only the
 * separator handling changes; all other characters pass through unchanged, except for the percent
 * escaping used in QR alphanumeric payloads.
 */
using System.Text;
using TalviRen.Core.Models;

namespace TalviRen.Barcode;

internal static class ZxingGs1PayloadAdapter
{
    private const char Code128Fnc1Escape = 'ñ';
    private const string QrAlphanumericCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    public static string PrepareData(BarcodeSymbology symbology, string canonicalData)
    {
        ArgumentNullException.ThrowIfNull(canonicalData);
        return symbology switch
        {
            // Code128Writer prepends FNC1 itself; the separators use its FNC1 escape character.
            BarcodeSymbology.Code128 => canonicalData.Replace(Gs1Characters.Fnc1Separator, Code128Fnc1Escape),

            // In alphanumeric mode '%' stands for FNC1 and '%%' for a literal percent sign.
            BarcodeSymbology.QrCode => PrepareQrData(canonicalData),

            // DataMatrix keeps the GS separator unchanged.
            BarcodeSymbology.DataMatrix => canonicalData,
            _ => throw new NotSupportedException(
                $"GS1 execution is not supported for barcode type '{symbology}'.")
        };
    }

    /// <summary>
    /// Returns true only for DataMatrix.
    /// </summary>
    public static bool RequiresDataMatrixCompactEncoding(BarcodeSymbology symbology) =>
        symbology == BarcodeSymbology.DataMatrix;

    private static string PrepareQrData(string canonicalData)
    {
        if (!CanUseQrAlphanumericFnc1(canonicalData))
        {
            // The '%' substitution applies to alphanumeric data only; other payloads
            // keep their literal GS separator and are left unchanged.
            return canonicalData;
        }

        // The capacity is only a starting size; the builder grows when many separators or '%'
        // signs need escaping.
        var result = new StringBuilder(canonicalData.Length + 8);
        // For example, "10AB", a separator, then "21X%" becomes "10AB%21X%%".
        foreach (var character in canonicalData)
        {
            if (character == Gs1Characters.Fnc1Separator)
            {
                result.Append('%');
            }
            else if (character == '%')
            {
                result.Append("%%");
            }
            else
            {
                result.Append(character);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Returns true when every character other than the separator is in the QR alphanumeric set; a
    /// single lowercase letter, for instance, makes PrepareQrData return the data unchanged.
    /// </summary>
    private static bool CanUseQrAlphanumericFnc1(string canonicalData)
    {
        foreach (var character in canonicalData)
        {
            if (character != Gs1Characters.Fnc1Separator &&
                !QrAlphanumericCharacters.Contains(character))
            {
                return false;
            }
        }

        return true;
    }
}
