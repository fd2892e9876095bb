/*
 * Checks barcode text before encoding and computes the check digits that the retail symbologies
 * use. Validate returns null when the data is acceptable and an error message otherwise. It first
 * checks the request's symbology and GS1 mode against BarcodeCatalog, then applies each
 * symbology's character and length rules. Where a check digit is present, it is recomputed through
 * CalculateModulo10CheckDigit. UPC-E is first expanded to an eleven-digit UPC-A body, so both
 * share one algorithm.
 */
using System.Linq;
using TalviRen.Core.Models;

namespace TalviRen.Barcode;

/// <summary>
/// Validates barcode data against the character set, length and check-digit rules of the selected
/// symbology. UPC-E data is given as the number system followed by the six compressed digits,
/// optionally followed by the check digit.
/// </summary>
public static class BarcodeDataValidator
{
    private const string Code39Characters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
    /// <summary>
    /// Holds only the characters allowed between the Codabar start and stop guards; the guard
    /// letters A–D are checked separately by IsCodabarGuard.
    /// </summary>
    private const string CodabarCharacters = "0123456789-$:/.+";

    public static string? Validate(BarcodeEncodingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!BarcodeCatalog.TryGet(request.Symbology, out var capabilities) || capabilities is null)
            return $"Barcode type '{request.Symbology}' is not supported.";
        if (request.IsGs1 && !capabilities.SupportsGs1)
            return $"{capabilities.DisplayName} does not support GS1 mode.";

        // The remaining rules depend on the symbology alone, not on GS1 mode.
        return Validate(request.Data, request.Symbology);
    }

    public static string? Validate(string? data, BarcodeSymbology symbology)
    {
        data ??= string.Empty;
        if (data.Length == 0) return "Barcode data cannot be empty.";
        bool numeric = data.All(character => character is >= '0' and <= '9');
        // Symbologies without a case here, such as QR, accept any non-empty data.
        switch (symbology)
        {
            case BarcodeSymbology.Ean13:
                if (!numeric || data.Length is not 12 and not 13)
                    return "EAN-13 requires 12 digits, or 13 digits including the check digit.";
                // Data one digit short is accepted without a check digit, but a full-length value
                // must carry the right one: 1234567890128 passes and 1234567890127 fails.
                if (data.Length == 13 && !HasValidModulo10CheckDigit(data))
                    return "The EAN-13 check digit is incorrect.";
                break;
            case BarcodeSymbology.Ean8:
                if (!numeric || data.Length is not 7 and not 8)
                    return "EAN-8 requires 7 digits, or 8 digits including the check digit.";
                if (data.Length == 8 && !HasValidModulo10CheckDigit(data))
                    return "The EAN-8 check digit is incorrect.";
                break;
            case BarcodeSymbology.UpcA:
                if (!numeric || data.Length is not 11 and not 12)
                    return "UPC-A requires 11 digits, or 12 digits including the check digit.";
                if (data.Length == 12 && !HasValidModulo10CheckDigit(data))
                    return "The UPC-A check digit is incorrect.";
                break;
            case BarcodeSymbology.UpcE:
                if (!numeric || data.Length is not 7 and not 8)
                    return "UPC-E requires 7 digits, or 8 digits including the check digit.";
                // Checked before the check digit, so a wrong number system gets its own message
                // rather than a check-digit error.
                if (data[0] is not ('0' or '1'))
                    return "UPC-E number system must be 0 or 1.";
                if (data.Length == 8 && !HasValidUpcECheckDigit(data))
                    return "The UPC-E check digit is incorrect.";
                break;
            case BarcodeSymbology.Itf:
                if (!numeric || data.Length % 2 != 0) return "ITF requires an even number of numeric digits.";
                break;
            case BarcodeSymbology.Msi:
                if (!numeric) return "MSI accepts numeric digits only.";
                break;
            case BarcodeSymbology.Plessey:
                if (data.Any(character => character is not (>= '0' and <= '9') and not (>= 'A' and <= 'F')))
                    return "Plessey accepts uppercase hexadecimal characters 0-9 and A-F only.";
                break;
            case BarcodeSymbology.Code39:
                if (data.Any(character => !Code39Characters.Contains(character)))
                    return "Code 39 supports uppercase A-Z, digits, space and - . $ / + %.";
                break;
            case BarcodeSymbology.Codabar:
                // Guards are compared case-insensitively, while inner characters must be in
                // CodabarCharacters; exactly two guards such as AB pass, because the inner range
                // is empty.
                if (data.Length < 2 || !IsCodabarGuard(data[0]) || !IsCodabarGuard(data[^1])
                    || data[1..^1].Any(character => !CodabarCharacters.Contains(character)))
                    return "Codabar must start and end with A, B, C or D and contain only valid Codabar characters.";
                break;
        }
        return null;
    }

    public static bool HasValidModulo10CheckDigit(string dataWithCheckDigit)
    {
        // Returns false instead of throwing for empty or non-digit input; a single digit leaves an
        // empty body whose expected check digit is 0, so "0" alone passes.
        if (string.IsNullOrEmpty(dataWithCheckDigit) || dataWithCheckDigit.Any(character => character is < '0' or > '9'))
            return false;
        int expected = CalculateModulo10CheckDigit(dataWithCheckDigit[..^1]);
        return dataWithCheckDigit[^1] - '0' == expected;
    }

    public static bool HasValidUpcECheckDigit(string dataWithCheckDigit)
    {
        // Requiring all eight digits means the seven-digit slice below always satisfies
        // CalculateUpcECheckDigit's guard, so this method never throws.
        if (string.IsNullOrEmpty(dataWithCheckDigit) || dataWithCheckDigit.Length != 8
            || dataWithCheckDigit.Any(character => character is < '0' or > '9')
            || dataWithCheckDigit[0] is not ('0' or '1'))
        {
            return false;
        }

        int expected = CalculateUpcECheckDigit(dataWithCheckDigit[..7]);
        return dataWithCheckDigit[^1] - '0' == expected;
    }

    /// <summary>
    /// UPC-E uses the normal UPC-A modulo-10 algorithm after its compressed values expand into an
    /// eleven-digit UPC-A body.
    /// </summary>
    public static int CalculateUpcECheckDigit(string sevenDigitUpcE)
    {
        if (string.IsNullOrEmpty(sevenDigitUpcE) || sevenDigitUpcE.Length != 7 || sevenDigitUpcE.Any(character => character is < '0' or > '9')
            || sevenDigitUpcE[0] is not ('0' or '1'))
        {
            throw new ArgumentException("UPC-E data must contain seven digits and use number system 0 or 1.", nameof(sevenDigitUpcE));
        }

        // Example: 0123456 expands to 01234500006, whose modulo-10 digit is 5, giving the full
        // UPC-E value 01234565.
        return CalculateModulo10CheckDigit(ExpandUpcEToUpcAData(sevenDigitUpcE));
    }

    private static string ExpandUpcEToUpcAData(string sevenDigitUpcE)
    {
        char numberSystem = sevenDigitUpcE[0];
        string body = sevenDigitUpcE[1..];
        // The sixth body digit picks the expansion pattern; every branch yields an eleven-digit
        // body without a check digit.
        char pattern = body[5];
        // Digits 0–2 move to the fourth position, so body 123450 becomes 01200000345; 3 and 4 keep
        // three or four leading digits; 5–9 stay last after four zeros.
        var upcA = pattern switch
        {
            '0' or '1' or '2' => $"{numberSystem}{body[..2]}{pattern}0000{body[2..5]}",
            '3' => $"{numberSystem}{body[..3]}00000{body[3..5]}",
            '4' => $"{numberSystem}{body[..4]}00000{body[4]}",
            _ => $"{numberSystem}{body[..5]}0000{pattern}"
        };
        return upcA;
    }

    /// <summary>GS1 modulo-10 algorithm: weights 3 and 1, alternating from the rightmost digit.</summary>
    public static int CalculateModulo10CheckDigit(string data)
    {
        // position counts from the right, so the rightmost digit always gets weight 3 whatever the
        // length; for 123456789012 the weighted sum is 92.
        int sum = 0, position = 0;
        for (int i = data.Length - 1; i >= 0; i--)
        {
            int digit = data[i] - '0';
            sum += digit * (position % 2 == 0 ? 3 : 1);
            position++;
        }
        // The outer modulo maps a sum already divisible by 10 to 0 rather than 10; a sum of 92
        // gives 8.
        return (10 - sum % 10) % 10;
    }

    private static bool IsCodabarGuard(char character) => char.ToUpperInvariant(character) is 'A' or 'B' or 'C' or 'D';
}
