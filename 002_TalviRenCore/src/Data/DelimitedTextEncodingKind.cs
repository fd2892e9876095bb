/*
 * Text encodings for delimited files: Auto, UTF-8, and both UTF-16 byte orders.
 */
namespace TalviRen.Core.Data;

public enum DelimitedTextEncodingKind
{
    Auto = 0,
    Utf8 = 1,
    Utf16LittleEndian = 2,
    Utf16BigEndian = 3
}
