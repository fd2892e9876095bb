/*
 * Checks the data of one GS1 element against its AI definition and reports problems as
 * Gs1ValidationIssue values. ValidateElement first checks total length and embedded separators. It
 * then walks the definition's components in order, cutting each one from the data and running the
 * character-set check followed by its named content rules (linters). It stops at the first issue,
 * so the returned list holds at most one entry, positioned relative to the start of the data.
 * HasCompleteLinterCoverage and GetUnsupportedLinters let callers find definitions that name
 * linters this code does not handle.
 */
using System.Globalization;

namespace TalviRen.Barcode;

public static class Gs1ElementValidator
{
    /// <summary>
    /// These are the allowed characters for each component character set; membership is tested with
    /// string.Contains, so the order within each string does not matter.
    /// </summary>
    private const string CharacterSet82 = "!\"%&'()*+,-./0123456789:;<=>?ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
    private const string CharacterSet39 = "#-/0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Base64UrlCharacters = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// This set must match the switch in ValidateKnownLinters. A name listed here but missing from
    /// the switch would count as covered yet never be checked, and a name handled in the switch but
    /// not listed here would be reported as unsupported.
    /// </summary>
    private static readonly HashSet<string> SupportedLinters = new(StringComparer.Ordinal)
    {
        "csum",
        "hasnondigit",
        "hh",
        "hyphen",
        "mi",
        "nonzero",
        "nozeroprefix",
        "ss",
        "yesno",
        "yymmd0",
        "yymmdd",
        "yyyymmd0",
        "yyyymmdd",
        "zero"
    };

    /// <summary>
    /// Returns true when every linter named by every component is in SupportedLinters; a definition
    /// with no linters counts as fully covered.
    /// </summary>
    public static bool HasCompleteLinterCoverage(Gs1ApplicationIdentifierDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return definition.Components
            .SelectMany(component => component.Linters)
            .All(SupportedLinters.Contains);
    }

    /// <summary>
    /// Lists each unsupported linter name once, sorted ordinally so the output order is stable.
    /// </summary>
    public static IReadOnlyList<string> GetUnsupportedLinters(Gs1ApplicationIdentifierDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Array.AsReadOnly(
            definition.Components
                .SelectMany(component => component.Linters)
                .Where(linter => !SupportedLinters.Contains(linter))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(linter => linter, StringComparer.Ordinal)
                .ToArray());
    }

    public static IReadOnlyList<Gs1ValidationIssue> ValidateElement(
        Gs1ApplicationIdentifierDefinition definition,
        string? data)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Null data is treated as empty, so it fails the length check unless the AI allows zero
        // characters.
        data ??= string.Empty;
        var issues = new List<Gs1ValidationIssue>();
        // Whole-element issues carry no position; the parser maps them to the start of the data.
        if (data.Length < definition.MinimumDataLength || data.Length > definition.MaximumDataLength)
        {
            issues.Add(new Gs1ValidationIssue(
                Gs1ValidationCodes.DataLength,
                $"AI ({definition.Ai}) requires {FormatLength(definition.MinimumDataLength, definition.MaximumDataLength)} data character(s); received {data.Length}.",
                definition.Ai));
            return issues;
        }

        if (data.Contains(Gs1Characters.Fnc1Separator))
        {
            issues.Add(new Gs1ValidationIssue(
                Gs1ValidationCodes.EmbeddedSeparator,
                $"AI ({definition.Ai}) data cannot contain an embedded GS/FNC1 separator.",
                definition.Ai));
            return issues;
        }

        // position is the index in data where the current component starts.
        var position = 0;
        foreach (var component in definition.Components)
        {
            var remaining = data.Length - position;
            // An optional component is skipped only when no data is left; a partly filled optional
            // component is still checked.
            if (remaining == 0 && component.IsOptional)
            {
                continue;
            }

            int componentLength;
            // A fixed component takes exactly its length; for example, a 6-character component
            // that follows 4 consumed characters spans indices 4 to 9 and needs 6 characters
            // remaining.
            if (component.HasFixedLength)
            {
                componentLength = component.MaximumLength;
                if (remaining < componentLength)
                {
                    issues.Add(new Gs1ValidationIssue(
                        Gs1ValidationCodes.ComponentLength,
                        $"AI ({definition.Ai}) component '{component.SourceToken}' is incomplete.",
                        definition.Ai,
                        position));
                    return issues;
                }
            }
            else
            {
                // A variable component takes everything that is left, so any component after it
                // sees zero remaining characters; it is skipped if optional and otherwise checked
                // against that zero length.
                componentLength = remaining;
                if (componentLength < component.MinimumLength || componentLength > component.MaximumLength)
                {
                    issues.Add(new Gs1ValidationIssue(
                        Gs1ValidationCodes.ComponentLength,
                        $"AI ({definition.Ai}) component '{component.SourceToken}' requires {FormatLength(component.MinimumLength, component.MaximumLength)} character(s).",
                        definition.Ai,
                        position));
                    return issues;
                }
            }

            var componentData = data[position..(position + componentLength)];
            // The character set is checked first so that linters such as csum and the date rules
            // only see characters of the right kind.
            ValidateCharacterSet(definition, component, componentData, position, issues);
            if (issues.Count > 0)
            {
                return issues;
            }

            ValidateKnownLinters(definition, component, componentData, position, issues);
            if (issues.Count > 0)
            {
                return issues;
            }

            position += componentLength;
        }

        // If every component was satisfied but data remains, the overflow is reported at the index
        // where the leftover data begins.
        if (position != data.Length)
        {
            issues.Add(new Gs1ValidationIssue(
                Gs1ValidationCodes.ComponentOverflow,
                $"AI ({definition.Ai}) contains data beyond its defined component format.",
                definition.Ai,
                position));
        }

        return issues;
    }

    private static void ValidateCharacterSet(
        Gs1ApplicationIdentifierDefinition definition,
        Gs1DataComponentDefinition component,
        string data,
        int offset,
        ICollection<Gs1ValidationIssue> issues)
    {
        // Only the first invalid character is reported, at its position within the element data.
        for (var index = 0; index < data.Length; index++)
        {
            var character = data[index];
            // A character-set value not listed here rejects every character.
            var valid = component.CharacterSet switch
            {
                Gs1ComponentCharacterSet.Numeric => character is >= '0' and <= '9',
                Gs1ComponentCharacterSet.CharacterSet82 => CharacterSet82.Contains(character),
                Gs1ComponentCharacterSet.CharacterSet39 => CharacterSet39.Contains(character),
                Gs1ComponentCharacterSet.Base64Url => Base64UrlCharacters.Contains(character),
                _ => false
            };
            if (!valid)
            {
                issues.Add(new Gs1ValidationIssue(
                    Gs1ValidationCodes.CharacterSet,
                    $"AI ({definition.Ai}) contains character '{FormatCharacter(character)}' that is not valid for component '{component.SourceToken}'.",
                    definition.Ai,
                    offset + index));
                return;
            }
        }
    }

    private static void ValidateKnownLinters(
        Gs1ApplicationIdentifierDefinition definition,
        Gs1DataComponentDefinition component,
        string data,
        int offset,
        ICollection<Gs1ValidationIssue> issues)
    {
        foreach (var linter in component.Linters)
        {
            // Linters run in the definition's order, and the first failure ends checking for this
            // component; names not in this switch pass without any check.
            var failure = linter switch
            {
                "csum" => ValidateModulo10CheckDigit(data),
                "yymmd0" => ValidateDate(data, allowDayZero: true, fourDigitYear: false),
                "yymmdd" => ValidateDate(data, allowDayZero: false, fourDigitYear: false),
                "yyyymmd0" => ValidateDate(data, allowDayZero: true, fourDigitYear: true),
                "yyyymmdd" => ValidateDate(data, allowDayZero: false, fourDigitYear: true),
                "hh" => ValidateRange(data, 0, 23, "hour"),
                "mi" => ValidateRange(data, 0, 59, "minute"),
                "ss" => ValidateRange(data, 0, 59, "second"),
                "zero" => data.All(character => character == '0') ? null : "must contain zero only",
                "nonzero" => data.Any(character => character != '0') ? null : "must not be zero",
                "nozeroprefix" => data.Length > 0 && data[0] != '0' ? null : "must not begin with zero",
                "hasnondigit" => data.Any(character => character < '0' || character > '9') ? null : "must contain at least one non-digit character",
                "yesno" => data is "0" or "1" ? null : "must be 0 or 1",
                "hyphen" => data == "-" ? null : "must contain a hyphen",
                _ => null
            };
            if (failure is not null)
            {
                // The issue points at the start of the component, not at the character that
                // failed.
                issues.Add(new Gs1ValidationIssue(
                    Gs1ValidationCodes.ContentRule,
                    $"AI ({definition.Ai}) component '{component.SourceToken}' {failure}.",
                    definition.Ai,
                    offset));
                return;
            }
        }
    }

    private static string? ValidateModulo10CheckDigit(string data)
    {
        if (data.Length == 0 || data.Any(character => character is < '0' or > '9'))
        {
            return "must contain numeric data with a check digit";
        }

        var sum = 0;
        // Weights alternate 3 and 1 starting from the digit just left of the check digit, so the
        // starting weight depends on the length. For "123", the sum is 1×1 + 2×3 = 7, the expected
        // check digit is (10 − 7) % 10 = 3, and so "123" passes.
        var multiplier = data.Length % 2 == 0 ? 3 : 1;
        for (var index = 0; index < data.Length - 1; index++)
        {
            sum += multiplier * (data[index] - '0');
            multiplier = 4 - multiplier;
        }

        // The outer % 10 turns a sum that is already a multiple of ten into check digit 0 rather
        // than 10.
        var expected = (10 - sum % 10) % 10;
        return data[^1] - '0' == expected ? null : "has an incorrect GS1 modulo-10 check digit";
    }

    private static string? ValidateDate(string data, bool allowDayZero, bool fourDigitYear)
    {
        var expectedLength = fourDigitYear ? 8 : 6;
        if (data.Length != expectedLength || data.Any(character => character is < '0' or > '9'))
        {
            return fourDigitYear
                ? "must be a valid YYYYMMDD date"
                : "must be a valid YYMMDD date";
        }

        var yearLength = fourDigitYear ? 4 : 2;
        // Two-digit years are placed in 2000 to 2099 only for the leap-year test: "240229" is
        // valid because 2024 is a leap year, while "230229" fails with an invalid day.
        var year = int.Parse(data[..yearLength], NumberStyles.None, CultureInfo.InvariantCulture);
        if (!fourDigitYear)
        {
            year += 2000;
        }

        var month = int.Parse(data[yearLength..(yearLength + 2)], NumberStyles.None, CultureInfo.InvariantCulture);
        var day = int.Parse(data[(yearLength + 2)..], NumberStyles.None, CultureInfo.InvariantCulture);
        // The month is checked before the day-zero exemption, so "250000" fails even where day 00
        // is allowed.
        if (month is < 1 or > 12)
        {
            return "contains an invalid month";
        }

        if (allowDayZero && day == 0)
        {
            return null;
        }

        if (year < 1)
        {
            return "contains an invalid year";
        }

        return day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? null
            : "contains an invalid day";
    }

    private static string? ValidateRange(string data, int minimum, int maximum, string name)
    {
        // Both bounds are inclusive: "23" is a valid hour and "24" is not.
        return int.TryParse(data, out var value)
               && value >= minimum
               && value <= maximum
            ? null
            : $"contains an invalid {name}";
    }

    private static string FormatLength(int minimum, int maximum) =>
        minimum == maximum ? minimum.ToString(CultureInfo.InvariantCulture) : $"{minimum} to {maximum}";

    /// <summary>
    /// Control characters, such as the separator, are printed as U+ followed by four hex digits so
    /// the message stays readable.
    /// </summary>
    private static string FormatCharacter(char character) =>
        char.IsControl(character)
            ? $"U+{(int)character:X4}"
            : character.ToString();
}
