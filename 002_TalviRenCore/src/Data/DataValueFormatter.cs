/*
 * Turns raw text field values into display strings for a culture. Format chooses a path by format
 * kind. Each path tries to read the text as a decimal or a DateTime, first with the given culture
 * and then with the invariant culture. Text that parses under neither is returned unchanged, and
 * so are empty input and the General kind.
 */
using System.Globalization;

namespace TalviRen.Core.Data;

public static class DataValueFormatter
{
    public static string Format(
        string rawValue,
        DataFieldType fieldType,
        DataValueFormatKind formatKind,
        string? customFormat = null,
        CultureInfo? culture = null)
    {
        var value = rawValue ?? string.Empty;

        if (string.IsNullOrEmpty(value) || formatKind == DataValueFormatKind.General)
            return value;

        // A null culture falls back to the calling thread's current culture.
        culture ??= CultureInfo.CurrentCulture;

        // A format string the value cannot take, such as a custom "D5" on a decimal, throws
        // FormatException here, and the raw value is returned instead.
        try
        {
            return formatKind switch
            {
                DataValueFormatKind.Automatic =>
                    FormatAutomatically(value, fieldType, culture),

                DataValueFormatKind.Number =>
                    FormatNumber(value, "N0", culture),

                DataValueFormatKind.Number2 =>
                    FormatNumber(value, "N2", culture),

                DataValueFormatKind.Date =>
                    FormatDateTime(value, "d", culture),

                DataValueFormatKind.DateTime =>
                    FormatDateTime(value, "g", culture),

                DataValueFormatKind.Custom =>
                    FormatCustom(value, fieldType, customFormat, culture),

                _ => value
            };
        }
        catch (FormatException)
        {
            return value;
        }
        catch (OverflowException)
        {
            return value;
        }
    }

    private static string FormatAutomatically(
        string value,
        DataFieldType fieldType,
        CultureInfo culture)
    {
        // In en-US, an Integer field "1234.5" becomes "1,235" (N0 rounds), and a Decimal field
        // uses the culture's decimal digits, giving "1,234.50". Other field types pass through
        // unchanged.
        return fieldType switch
        {
            DataFieldType.Integer =>
                FormatNumber(value, "N0", culture),

            DataFieldType.Decimal =>
                FormatNumber(
                    value,
                    $"N{culture.NumberFormat.NumberDecimalDigits}",
                    culture),

            DataFieldType.DateTime =>
                FormatAutomaticDateTime(value, culture),

            _ => value
        };
    }

    private static string FormatAutomaticDateTime(string value, CultureInfo culture)
    {
        if (!TryParseDateTime(value, culture, out var dateTime))
            return value;

        // A time of exactly midnight shows only the short date; any other time adds the short
        // time.
        return dateTime.TimeOfDay == TimeSpan.Zero
            ? dateTime.ToString("d", culture)
            : dateTime.ToString("g", culture);
    }

    private static string FormatNumber(
        string value,
        string format,
        CultureInfo culture)
    {
        if (!TryParseDecimal(value, culture, out var number))
            return value;

        return number.ToString(format, culture);
    }

    private static string FormatDateTime(
        string value,
        string format,
        CultureInfo culture)
    {
        if (!TryParseDateTime(value, culture, out var dateTime))
            return value;

        return dateTime.ToString(format, culture);
    }

private static string FormatCustom(
        string value,
        DataFieldType fieldType,
        string? customFormat,
        CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(customFormat))
            return value;

        var format = customFormat.Trim();

        // The declared type is tried first. After that, any value is tried as a number and then as
        // a date, so a text field "12.5" with format "0.000" gives "12.500".
        if (fieldType == DataFieldType.DateTime &&
            TryParseDateTime(value, culture, out var dateTime))
        {
            return dateTime.ToString(format, culture);
        }

        if ((fieldType == DataFieldType.Integer ||
            fieldType == DataFieldType.Decimal) &&
            TryParseDecimal(value, culture, out var number))
        {
            // This call has no local catch, so an unsuitable format here goes straight back to
            // Format, which returns the raw value without trying the later fallbacks.
            return number.ToString(format, culture);
        }

        if (TryParseDecimal(value, culture, out var genericNumber))
        {
            // The FormatException is swallowed here, so that the date attempt below still runs.
            try
            {
                return genericNumber.ToString(format, culture);
            }
            catch (FormatException)
            {
            }
        }

        if (TryParseDateTime(value, culture, out var genericDateTime))
        {
            try
            {
                return genericDateTime.ToString(format, culture);
            }
            catch (FormatException)
            {
            }
        }

        return value;
    }

    /// <summary>
    /// Leading or trailing signs, thousands separators and exponents are accepted, so "5-" reads as
    /// -5 and "1e3" as 1000. The given culture is tried first, so where "." groups thousands, "1.5"
    /// reads as 15 and the invariant fallback is never reached.
    /// </summary>
    private static bool TryParseDecimal(
        string value,
        CultureInfo culture,
        out decimal parsed)
    {
        return decimal.TryParse(
                   value,
                   NumberStyles.AllowLeadingWhite |
                   NumberStyles.AllowTrailingWhite |
                   NumberStyles.AllowLeadingSign |
                   NumberStyles.AllowTrailingSign |
                   NumberStyles.AllowDecimalPoint |
                   NumberStyles.AllowThousands |
                   NumberStyles.AllowExponent,
                   culture,
                   out parsed)
               ||
               decimal.TryParse(
                   value,
                   NumberStyles.AllowLeadingWhite |
                   NumberStyles.AllowTrailingWhite |
                   NumberStyles.AllowLeadingSign |
                   NumberStyles.AllowTrailingSign |
                   NumberStyles.AllowDecimalPoint |
                   NumberStyles.AllowThousands |
                   NumberStyles.AllowExponent,
                   CultureInfo.InvariantCulture,
                   out parsed);
    }

    private static bool TryParseDateTime(
        string value,
        CultureInfo culture,
        out DateTime parsed)
    {
        // Whitespace anywhere in the text is allowed, and the invariant culture is tried only when
        // the given culture fails.
        return DateTime.TryParse(
                   value,
                   culture,
                   DateTimeStyles.AllowWhiteSpaces,
                   out parsed) ||
               DateTime.TryParse(
                   value,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowWhiteSpaces,
                   out parsed);
    }
}
