/*
 * Delimiter choices for delimited text sources, from Auto through SingleColumn to Custom.
 */
namespace TalviRen.Core.Data;

public enum DelimitedTextDelimiterKind
{
    Auto,
    Comma,
    Semicolon,
    Tab,
    Pipe,
    SingleColumn,
    Custom
}
