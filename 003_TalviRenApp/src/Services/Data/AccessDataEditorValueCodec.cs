/*
 * Moves cell values between three forms: a canonical invariant-culture string kept for each cell,
 * the regional text shown and typed in the grid, and the typed object handed to OleDb. Values read
 * from the database pass through ToCanonicalValue and then ToDisplayValue. Edited text passes
 * through ParseEditedValue back to canonical form and then through ToOleDbValue for the write.
 * GetStorageType names the column's CLR type, and MapFieldType derives the coarser grid type from
 * that name, so callers pass both together.
 */
using System.Globalization;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

internal static class AccessDataEditorValueCodec
{
    /// <summary>
    /// Falls back to the raw canonical text whenever it does not parse as the field type, so
    /// malformed stored values still show. Example: Decimal "1234.50" under a culture with a comma
    /// separator shows as "1234,5", because the hash pattern drops trailing zeros and adds no group
    /// separators.
    /// </summary>
    public static string ToDisplayValue(
        string? canonicalValue,
        DataFieldType fieldType,
        string storageType,
        RegionalFormatSettings regionalFormatting)
    {
        if (canonicalValue is null)
            return string.Empty;

        // The culture is built outside the try block, so a failure here propagates instead of
        // falling back to the raw value.
        var culture = regionalFormatting.CreateCulture();

        try
        {
            // Guid is checked before the field type because Guid columns map to Text, and the
            // canonical "D" form is already displayable.
            if (string.Equals(storageType, "Guid", StringComparison.OrdinalIgnoreCase))
                return canonicalValue;

            // Integer uses pattern "0", so it shows no group separators. DateTime uses the
            // culture's general short pattern, which omits seconds. Boolean always shows True or
            // False, whatever the culture.
            return fieldType switch
            {
                DataFieldType.Integer when long.TryParse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integerValue)
                    => integerValue.ToString("0", culture),

                DataFieldType.Decimal when decimal.TryParse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalValue)
                    => decimalValue.ToString(
                        "0.############################",
                        culture),

                DataFieldType.Boolean when bool.TryParse(canonicalValue, out var booleanValue)
                    => booleanValue ? bool.TrueString : bool.FalseString,

                DataFieldType.DateTime when DateTime.TryParse(
                    canonicalValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var dateTimeValue)
                    => dateTimeValue.ToString("g", culture),

                _ => canonicalValue
            };
        }
        catch
        {
            // Reached only if formatting throws, in which case the unchanged canonical text is
            // shown.
            return canonicalValue;
        }
    }

    /// <summary>
    /// Returns canonical form or throws FormatException naming the field, and throws
    /// InvalidOperationException for column types that are never written. The order is storage
    /// type, then free-text types, then blank handling, then typed parsing.
    /// </summary>
    public static AccessCanonicalValue ParseEditedValue(
        string? displayValue,
        DataFieldType fieldType,
        string storageType,
        bool isNullable,
        RegionalFormatSettings regionalFormatting,
        string fieldName)
    {
        var text = displayValue ?? string.Empty;
        var culture = regionalFormatting.CreateCulture();

        // Checked first so that binary and unrecognised columns never reach the write path, even
        // though MapFieldType shows Binary as Text.
        if (string.Equals(storageType, "Binary", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(storageType, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Field '{fieldName}' uses an Access data type that D7.2 does not write.");
        }

        if (string.Equals(storageType, "Guid", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return isNullable
                    ? AccessCanonicalValue.Null
                    : throw new FormatException($"Field '{fieldName}' requires a GUID value.");
            }

            if (!Guid.TryParse(text.Trim(), out var guidValue))
                throw new FormatException($"Field '{fieldName}' requires a valid GUID.");

            // Trimmed input is normalised to the lowercase hyphenated "D" form, so braces or
            // uppercase letters typed by the user are not stored.
            return new AccessCanonicalValue(false, guidValue.ToString("D"));
        }

        // Text is kept verbatim and untrimmed, and a blank entry stays an empty string, so these
        // types never become null through editing.
        if (fieldType is DataFieldType.Text or DataFieldType.Unknown)
            return new AccessCanonicalValue(false, text);

        if (string.IsNullOrWhiteSpace(text))
        {
            return isNullable
                ? AccessCanonicalValue.Null
                : throw new FormatException($"Field '{fieldName}' does not allow a blank/null value.");
        }

        // Integer text is parsed as decimal so that grouped or exponent forms are accepted, and it
        // must then be whole and within long range: "1e3" becomes "1000" and "2.5" is rejected.
        // Narrower widths such as Int16 are enforced only in ToOleDbValue. Decimal keeps the
        // parsed scale, so "1.50" stays "1.50". DateTime is stored in round-trip "O" form.
        return fieldType switch
        {
            DataFieldType.Integer => TryParseDecimal(text, culture, out var integerValue) &&
                                     integerValue == decimal.Truncate(integerValue) &&
                                     integerValue >= long.MinValue &&
                                     integerValue <= long.MaxValue
                ? new AccessCanonicalValue(
                    false,
                    decimal.ToInt64(integerValue).ToString(CultureInfo.InvariantCulture))
                : throw new FormatException($"Field '{fieldName}' requires a whole number."),

            DataFieldType.Decimal => TryParseDecimal(text, culture, out var decimalValue)
                ? new AccessCanonicalValue(false, decimalValue.ToString(CultureInfo.InvariantCulture))
                : throw new FormatException($"Field '{fieldName}' requires a number."),

            DataFieldType.Boolean => TryParseBoolean(text, out var booleanValue)
                ? new AccessCanonicalValue(false, booleanValue ? bool.TrueString : bool.FalseString)
                : throw new FormatException($"Field '{fieldName}' requires a Boolean value such as True/False or 1/0."),

            DataFieldType.DateTime => TryParseDateTime(text, culture, out var dateTimeValue)
                ? new AccessCanonicalValue(false, dateTimeValue.ToString("O", CultureInfo.InvariantCulture))
                : throw new FormatException($"Field '{fieldName}' requires a valid date/time value."),

            _ => new AccessCanonicalValue(false, text)
        };
    }

    /// <summary>
    /// Returns DBNull when the null flag is set or the text is null. Otherwise it parses with the
    /// invariant culture, because canonical text is always invariant.
    /// </summary>
    public static object ToOleDbValue(
        string? canonicalValue,
        DataFieldType fieldType,
        string storageType,
        bool isNull)
    {
        if (isNull || canonicalValue is null)
            return DBNull.Value;

        // Storage names are matched case-sensitively, as GetStorageType spells them. A value too
        // wide for the column, such as "70000" for Int16, throws OverflowException. String,
        // Boolean and DateTime storage fall through to the field type.
        return storageType switch
        {
            "Guid" => Guid.Parse(canonicalValue),
            "Byte" => byte.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "Int16" => short.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "Int32" => int.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "Int64" => long.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture),
            "Single" => float.Parse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture),
            "Double" => double.Parse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture),
            "Decimal" => decimal.Parse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture),
            _ => fieldType switch
            {
                DataFieldType.Boolean => bool.Parse(canonicalValue),
                DataFieldType.DateTime => DateTime.Parse(
                    canonicalValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                _ => canonicalValue
            }
        };
    }

    /// <summary>
    /// Null and DBNull become null, so the caller can tell a database null from an empty string.
    /// </summary>
    public static string? ToCanonicalValue(object? value, DataFieldType fieldType, string storageType)
    {
        if (value is null or DBNull)
            return null;

        // Non-null binary content is represented only as an empty string, and its bytes are not
        // carried.
        if (string.Equals(storageType, "Binary", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        if (string.Equals(storageType, "Guid", StringComparison.OrdinalIgnoreCase) && value is Guid guidValue)
            return guidValue.ToString("D");

        // Double and Single use round-trip "R", so reparsing in ToOleDbValue reproduces the same
        // value.
        if (string.Equals(storageType, "Double", StringComparison.OrdinalIgnoreCase) && value is double doubleValue)
            return doubleValue.ToString("R", CultureInfo.InvariantCulture);

        if (string.Equals(storageType, "Single", StringComparison.OrdinalIgnoreCase) && value is float floatValue)
            return floatValue.ToString("R", CultureInfo.InvariantCulture);

        // Boolean text matches ToDisplayValue's True and False. Other numeric values and anything
        // unmatched go through invariant Convert.ToString.
        return fieldType switch
        {
            DataFieldType.DateTime when value is DateTime dateTimeValue => dateTimeValue.ToString(
                "O",
                CultureInfo.InvariantCulture),

            DataFieldType.Boolean when value is bool booleanValue => booleanValue ? bool.TrueString : bool.FalseString,

            DataFieldType.Integer or DataFieldType.Decimal => Convert.ToString(
                value,
                CultureInfo.InvariantCulture) ?? string.Empty,

            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Nullable types are unwrapped first. Unsigned types share the name of the signed type of the
    /// same width, so uint reports Int32. Null and unlisted types report Unknown.
    /// </summary>
    public static string GetStorageType(Type? type)
    {
        if (type is null)
            return "Unknown";

        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;

        if (underlyingType == typeof(byte[]))
            return "Binary";

        if (underlyingType == typeof(Guid))
            return "Guid";

        if (underlyingType == typeof(string) || underlyingType == typeof(char))
            return "String";

        if (underlyingType == typeof(bool))
            return "Boolean";

        if (underlyingType == typeof(DateTime) || underlyingType == typeof(DateTimeOffset))
            return "DateTime";

        if (underlyingType == typeof(byte) || underlyingType == typeof(sbyte))
            return "Byte";

        if (underlyingType == typeof(short) || underlyingType == typeof(ushort))
            return "Int16";

        if (underlyingType == typeof(int) || underlyingType == typeof(uint))
            return "Int32";

        if (underlyingType == typeof(long) || underlyingType == typeof(ulong))
            return "Int64";

        if (underlyingType == typeof(decimal))
            return "Decimal";

        if (underlyingType == typeof(double))
            return "Double";

        if (underlyingType == typeof(float))
            return "Single";

        return "Unknown";
    }

    /// <summary>
    /// Derived from GetStorageType so that the grid type and the storage name cannot disagree.
    /// Guid, String and Binary all appear as Text, which is why callers check the storage name for
    /// those.
    /// </summary>
    public static DataFieldType MapFieldType(Type? type)
    {
        return GetStorageType(type) switch
        {
            "Boolean" => DataFieldType.Boolean,
            "DateTime" => DataFieldType.DateTime,
            "Byte" or "Int16" or "Int32" or "Int64" => DataFieldType.Integer,
            "Decimal" or "Double" or "Single" => DataFieldType.Decimal,
            "Guid" or "String" or "Binary" => DataFieldType.Text,
            _ => DataFieldType.Unknown
        };
    }

    /// <summary>
    /// Tries the regional culture, then the current culture when it differs, then the invariant
    /// culture, and the first that accepts the text wins. Number allows a sign, group separators
    /// and a decimal point, and AllowExponent adds forms like 1e3. Example: "1,234.5" under an
    /// English culture parses to 1234.5 on the first attempt, while "12.5" under a culture that
    /// groups with dots falls through to the invariant attempt as 12.5 (see GetNumberStyles).
    /// </summary>
    private static bool TryParseDecimal(string value, CultureInfo regionalCulture, out decimal parsed)
    {
        if (decimal.TryParse(value, GetNumberStyles(value, regionalCulture), regionalCulture, out parsed))
            return true;

        if (!Equals(regionalCulture, CultureInfo.CurrentCulture) &&
            decimal.TryParse(value, GetNumberStyles(value, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, out parsed))
        {
            return true;
        }

        return decimal.TryParse(value, GetNumberStyles(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// A group separator counts only before a whole group of three digits, as RegionalFormatSettings
    /// groups; otherwise group separators are not allowed, so "12.5" is not read as 125.
    /// </summary>
    private static NumberStyles GetNumberStyles(string value, CultureInfo culture)
    {
        var styles = NumberStyles.Number | NumberStyles.AllowExponent;
        return value.Trim().Split(culture.NumberFormat.NumberGroupSeparator).Skip(1)
            .All(group => group.TakeWhile(char.IsAsciiDigit).Count() == 3)
            ? styles
            : styles & ~NumberStyles.AllowThousands;
    }

    /// <summary>
    /// Uses the same fallback order as TryParseDecimal. Only the invariant attempt adds
    /// RoundtripKind, so ISO text ending in Z or an offset keeps its kind there.
    /// </summary>
    private static bool TryParseDateTime(string value, CultureInfo regionalCulture, out DateTime parsed)
    {
        if (DateTime.TryParse(
                value,
                regionalCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed))
        {
            return true;
        }

        if (!Equals(regionalCulture, CultureInfo.CurrentCulture) &&
            DateTime.TryParse(
                value,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed))
        {
            return true;
        }

        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind,
            out parsed);
    }

    /// <summary>
    /// After trimming, accepts True or False in any case, 1 or 0, and yes, y, no or n in any case.
    /// Anything else, such as "2", fails and leaves parsed false.
    /// </summary>
    private static bool TryParseBoolean(string value, out bool parsed)
    {
        var normalized = value.Trim();
        if (bool.TryParse(normalized, out parsed))
            return true;

        if (normalized == "1")
        {
            parsed = true;
            return true;
        }

        if (normalized == "0")
        {
            parsed = false;
            return true;
        }

        if (normalized.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("y", StringComparison.OrdinalIgnoreCase))
        {
            parsed = true;
            return true;
        }

        if (normalized.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("n", StringComparison.OrdinalIgnoreCase))
        {
            parsed = false;
            return true;
        }

        parsed = false;
        return false;
    }
}

/// <summary>
/// IsNull separates a database null from an empty string. Otherwise Value holds the canonical text.
/// </summary>
internal readonly record struct AccessCanonicalValue(bool IsNull, string? Value)
{
    public static AccessCanonicalValue Null => new(true, null);
}
