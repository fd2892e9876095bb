/*
 * Holds the saved options for parsing delimited text: a schema version, an encoding kind, a
 * delimiter kind with an optional custom delimiter string, and a quote character that defaults to
 * a double quote.
 */
namespace TalviRen.Core.Data;

/// <summary>
/// Saved parser settings for UTF-8 or UTF-16 delimited text.
/// </summary>
public sealed class DelimitedTextSettings
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public DelimitedTextEncodingKind Encoding { get; set; }

    public DelimitedTextDelimiterKind Delimiter { get; set; }

    public string CustomDelimiter { get; set; } = string.Empty;

    public char QuoteCharacter { get; set; } = '"';

    /// <summary>
    /// Every member is a value type or an immutable string, so the copy shares no mutable state
    /// with the original.
    /// </summary>
    public DelimitedTextSettings Clone()
    {
        return new DelimitedTextSettings
        {
            SchemaVersion = SchemaVersion,
            Encoding = Encoding,
            Delimiter = Delimiter,
            CustomDelimiter = CustomDelimiter,
            QuoteCharacter = QuoteCharacter
        };
    }
}
