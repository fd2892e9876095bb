/*
 * Defines the encoder contract and shared GS1 separators, input syntaxes, component character sets
 * and print-quality grades.
 */
namespace TalviRen.Barcode;

public interface IBarcodeEncoder
{
    BarcodeEncodingResult Encode(BarcodeEncodingRequest request);
}

public static class Gs1ElementStringSyntax
{
    /// <summary>
    /// ASCII group separator (0x1D), which ends variable-length fields in GS1 element strings.
    /// </summary>
    public const char GroupSeparator = '\u001d';

    public const char DebugSeparator = '^';
}

public static class Gs1Characters
{
    public const char Fnc1Separator = Gs1ElementStringSyntax.GroupSeparator;
}

public static class Gs1ValidationCodes
{
    public const string DataLength = "GS1_DATA_LENGTH";
    public const string EmbeddedSeparator = "GS1_EMBEDDED_SEPARATOR";
    public const string ComponentLength = "GS1_COMPONENT_LENGTH";
    public const string CharacterSet = "GS1_CHARACTER_SET";
    public const string ContentRule = "GS1_CONTENT_RULE";
    public const string ComponentOverflow = "GS1_COMPONENT_OVERFLOW";
    public const string ExcludedAssociation = "GS1_EXCLUDED_ASSOCIATION";
    public const string RequiredAssociation = "GS1_REQUIRED_ASSOCIATION";
}

/// <summary>
/// Values run 0 to 3 in declared order, so Good compares highest.
/// </summary>
public enum BarcodePrintQualityLevel
{
    Invalid,
    Warning,
    Acceptable,
    Good,
}

public enum Gs1ComponentCharacterSet
{
    Numeric,
    CharacterSet82,
    CharacterSet39,
    Base64Url,
}

public enum Gs1InputSyntax
{
    Auto,
    Bracketed,
    EncoderData,
}
