/*
 * Holds a named set of number separators, decimal digits and short date and time patterns, and
 * turns it into a writable CultureInfo for formatting. The preset factories and CreateFromCulture
 * build instances. Validate checks every setting and always runs before CreateCulture builds a
 * culture, so a bad set fails with an exception instead of producing a half-configured culture.
 * Instances are mutable, so a caller that needs a separate copy to edit uses Clone.
 */
using System.Globalization;

namespace TalviRen.Core.Data;

public sealed class RegionalFormatSettings
{
    public string Name { get; set; } = "Custom";

    public string NumberGroupSeparator { get; set; } = ",";

    public string NumberDecimalSeparator { get; set; } = ".";

    /// <summary>
    /// Validate accepts 0 through 8, and CreateFromCulture clamps into the same range.
    /// </summary>
    public int NumberDecimalDigits { get; set; } = 2;

    public string ShortDatePattern { get; set; } = "dd/MM/yyyy";

    public string ShortTimePattern { get; set; } = "HH:mm";

    /// <summary>
    /// Every property is a string or an int, so the copy shares nothing mutable with the source.
    /// </summary>
    public RegionalFormatSettings Clone()
    {
        return new RegionalFormatSettings
        {
            Name = Name,
            NumberGroupSeparator = NumberGroupSeparator,
            NumberDecimalSeparator = NumberDecimalSeparator,
            NumberDecimalDigits = NumberDecimalDigits,
            ShortDatePattern = ShortDatePattern,
            ShortTimePattern = ShortTimePattern
        };
    }

    public CultureInfo CreateCulture()
    {
        Validate();

        // InvariantCulture is read-only, so it is cloned to get a writable culture; only the
        // values set below differ from invariant.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();

        culture.NumberFormat.NumberGroupSeparator = NumberGroupSeparator;
        culture.NumberFormat.NumberDecimalSeparator = NumberDecimalSeparator;
        // Grouping is always in threes: with the Vietnamese preset, 1234567.891 formatted with N
        // gives 1.234.567,89.
        culture.NumberFormat.NumberGroupSizes = [3];
        culture.NumberFormat.NumberDecimalDigits = NumberDecimalDigits;
        culture.DateTimeFormat.ShortDatePattern = ShortDatePattern;
        culture.DateTimeFormat.ShortTimePattern = ShortTimePattern;

        return culture;
    }

    public void Validate()
    {
        // Separators reject only null or empty text, so a single space is accepted as a thousands
        // separator; the patterns below also reject text that is only whitespace.
        if (string.IsNullOrEmpty(NumberGroupSeparator))
        {
            throw new InvalidOperationException("A thousands separator is required.");
        }

        if (string.IsNullOrEmpty(NumberDecimalSeparator))
        {
            throw new InvalidOperationException("A decimal separator is required.");
        }

        // Identical separators would make the group and decimal marks indistinguishable in output;
        // the comparison is ordinal, so the two strings must match exactly.
        if (string.Equals(NumberGroupSeparator, NumberDecimalSeparator, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The thousands separator and decimal separator must be different.");
        }

        if (NumberDecimalDigits is < 0 or > 8)
        {
            throw new InvalidOperationException("Decimal digits must be between 0 and 8.");
        }

        if (string.IsNullOrWhiteSpace(ShortDatePattern))
        {
            throw new InvalidOperationException("A short date format is required.");
        }

        if (string.IsNullOrWhiteSpace(ShortTimePattern))
        {
            throw new InvalidOperationException("A short time format is required.");
        }

        // A scratch culture built from the candidate values formats a sample number and a sample
        // date, so a value the runtime cannot use throws during validation instead of on first use
        // of the culture.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberGroupSeparator = NumberGroupSeparator;
        culture.NumberFormat.NumberDecimalSeparator = NumberDecimalSeparator;
        culture.NumberFormat.NumberDecimalDigits = NumberDecimalDigits;
        culture.DateTimeFormat.ShortDatePattern = ShortDatePattern;
        culture.DateTimeFormat.ShortTimePattern = ShortTimePattern;

        _ = 1234567.89m.ToString("N2", culture);
        _ = new DateTime(2026, 8, 11, 21, 35, 0).ToString("g", culture);
    }

    public static RegionalFormatSettings CreateFromCulture(
        CultureInfo? culture = null)
    {
        // Null means the thread's current culture.
        culture ??= CultureInfo.CurrentCulture;

        // A blank display name falls back to a fixed name, and the digit count is clamped so it
        // passes Validate's range check; the separators and patterns are copied as given and are
        // checked only when Validate runs.
        return new RegionalFormatSettings
        {
            Name = string.IsNullOrWhiteSpace(culture.DisplayName)
                ? "Windows"
                : culture.DisplayName,
            NumberGroupSeparator = culture.NumberFormat.NumberGroupSeparator,
            NumberDecimalSeparator = culture.NumberFormat.NumberDecimalSeparator,
            NumberDecimalDigits = Math.Clamp(culture.NumberFormat.NumberDecimalDigits, 0, 8),
            ShortDatePattern = culture.DateTimeFormat.ShortDatePattern,
            ShortTimePattern = culture.DateTimeFormat.ShortTimePattern
        };
    }

    /// <summary>
    /// Swaps the separators of the defaults: a dot groups thousands and a comma marks decimals.
    /// </summary>
    public static RegionalFormatSettings CreateVietnamese()
    {
        return new RegionalFormatSettings
        {
            Name = "Vietnamese",
            NumberGroupSeparator = ".",
            NumberDecimalSeparator = ",",
            NumberDecimalDigits = 2,
            ShortDatePattern = "dd/MM/yyyy",
            ShortTimePattern = "HH:mm"
        };
    }

    /// <summary>
    /// Month-first dates and a 12-hour clock, where tt adds the AM/PM designator.
    /// </summary>
    public static RegionalFormatSettings CreateEnglishUnitedStates()
    {
        return new RegionalFormatSettings
        {
            Name = "English (United States)",
            NumberGroupSeparator = ",",
            NumberDecimalSeparator = ".",
            NumberDecimalDigits = 2,
            ShortDatePattern = "MM/dd/yyyy",
            ShortTimePattern = "h:mm tt"
        };
    }

    /// <summary>
    /// Same values as the property defaults, but with its own name.
    /// </summary>
    public static RegionalFormatSettings CreateInternational()
    {
        return new RegionalFormatSettings
        {
            Name = "International",
            NumberGroupSeparator = ",",
            NumberDecimalSeparator = ".",
            NumberDecimalDigits = 2,
            ShortDatePattern = "dd/MM/yyyy",
            ShortTimePattern = "HH:mm"
        };
    }

    /// <summary>
    /// Year-first dates, which sort correctly as text, with a 24-hour time.
    /// </summary>
    public static RegionalFormatSettings CreateIso()
    {
        return new RegionalFormatSettings
        {
            Name = "ISO",
            NumberGroupSeparator = ",",
            NumberDecimalSeparator = ".",
            NumberDecimalDigits = 2,
            ShortDatePattern = "yyyy-MM-dd",
            ShortTimePattern = "HH:mm"
        };
    }
}
